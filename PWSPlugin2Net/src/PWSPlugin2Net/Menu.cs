/*
 * Keeps a plugin's menu items by name and mirrors them into the host. Add stores a new MenuItem
 * and calls the host's AddMenu through the instance pointer, and Call routes a host menu event by
 * name to that item's proc.
 */
namespace PWSPlugin2Net
{
    public class Menu
    {
        public enum Style : int
        {
            Default,
            Group,
            Separator
        }

        /// <summary>
        /// Set through UpdateInstance, which also passes it to every stored item; Add and
        /// GetSetupMenuName dereference it.
        /// </summary>
        internal unsafe TPWPInstance* instance;

        private readonly System.Collections.Generic.Dictionary<string, MenuItem> items = new System.Collections.Generic.Dictionary<string, MenuItem>();

        public Menu()
        {
        }

        public unsafe void UpdateInstance(TPWPInstance* pluginInstance)
        {
            instance = pluginInstance;
            foreach (MenuItem item in items.Values)
            {
                item.UpdateInstance(pluginInstance);
            }
        }

        /// <summary>
        /// Keeps the new item under its name and adds it to the host's menu.
        /// </summary>
        public unsafe MenuItem Add(string name, Style style, int position, MenuItem.Proc proc)
        {
            MenuItem item = new MenuItem(name, proc);
            item.UpdateInstance(instance);
            // Dictionary.Add throws on a duplicate name before the host is called, so no second
            // entry of that name reaches the host.
            items.Add(name, item);
            PWPAddMenu addMenu = (PWPAddMenu)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(instance->AddMenu, typeof(PWPAddMenu));
            using (msclr.interop.marshal_context mc = new msclr.interop.marshal_context())
            {
                addMenu(instance, mc.StringToPtr(name), (int)style, position);
            }
            return item;
        }

        /// <summary>
        /// The name of the host's setup menu, under which a plugin adds its settings item.
        /// </summary>
        public unsafe string GetSetupMenuName()
        {
            PWPGetSetupMenuName getSetupMenuName = (PWPGetSetupMenuName)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(instance->GetSetupMenuName, typeof(PWPGetSetupMenuName));
            // Copies the null-terminated text the host returns into a managed string.
            return new string(getSetupMenuName(instance));
        }

        public void Call(string name)
        {
            // An unknown name is only logged, and no proc runs.
            if (!items.ContainsKey(name))
            {
                System.Diagnostics.Debug.WriteLine("{0}: menu item {1} is not in items!", "PWSPlugin2Net::Menu::Call", name);
            }
            else
            {
                items[name].Call();
            }
        }
    }
}
