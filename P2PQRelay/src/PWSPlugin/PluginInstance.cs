using System;
using PWSPlugin2Net;

namespace PWSPlugin
{
    public class PluginInstance : IPluginInstance
    {
        private Guid guid;
        private PluginHost host;
        private MenuItem settingMenuItem;
        private Plugin parent;

        public Guid Guid
        {
            get
            {
                return guid;
            }
        }

        public PluginInstance(Plugin parent)
        {
            guid = Guid.NewGuid();
            this.parent = parent;
        }

        public void Initialize(PluginHost host)
        {
            this.host = host;
            // Adds a setup menu entry; choosing it opens the shared settings dialog.
            settingMenuItem = host.PluginMenu.Add(host.PluginMenu.GetSetupMenuName() + "\nP2P地震情報連携プラグインの設定", Menu.Style.Default, 0, menu_cb);
        }

        public void Destroy()
        {
            parent.DestroyInstance(this);
        }

        public void Notify(string msg)
        {
            // Synchronize takes no argument, so each call keeps its own message in a closure.
            // Marshals the call onto the host's thread before it invokes the host's notify entry.
            host.Synchronize(() => NotifySync(msg));
        }

        private int NotifySync(string msg)
        {
            var invoker = host.CreateInvoker();
            invoker.Invoke(Invoker.Style.Invoke, "eV(S)", "NH_P2PQUAKE_Notify", null, new Object[] { msg });
            return 0;
        }

        private void menu_cb(string item)
        {
            parent.ShowSettingDialog();
        }
    }
}
