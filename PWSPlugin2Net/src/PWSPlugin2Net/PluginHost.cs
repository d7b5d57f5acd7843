/*
 * PluginHost ties one host instance pointer to one plugin instance. The constructor creates that
 * instance through IPlugin.CreateNewInstance and passes itself to Initialize, so the plugin
 * reaches SysFunc, PluginFunc and PluginMenu from the start. Each Callback_ method first refreshes
 * the stored pointer through UpdateInstance, then dispatches by a uint key to its table or to the
 * menu. A synchronize entry is removed before its proc runs, and an invoker is removed after its
 * callback returns. Exceptions raised while dispatching are shown in a message box and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace PWSPlugin2Net
{
    public partial class PluginHost : IDisposable
    {
        /// <summary>
        /// Replaced on every callback; CreateInvoker and Synchronize use whatever value was stored
        /// last.
        /// </summary>
        internal unsafe TPWPInstance* instance;
        /// <summary>
        /// Looked up by the nParam given to Callback_Timer, not by the host's timer ID.
        /// </summary>
        readonly Dictionary<uint, Timer> timers;
        /// <summary>
        /// Keyed by the value that comes back as nCallbackKey in Callback_Invoke; each entry
        /// answers a single invoke.
        /// </summary>
        readonly Dictionary<uint, Invoker> invokers;

        /// <summary>
        /// Synchronize may run on any thread, so every read and write of this table happens inside
        /// lock(synchronizers).
        /// </summary>
        readonly Dictionary<uint, SynchronizeProc> synchronizers;

        System.Reflection.Assembly pluginAsm;
        IPluginInstance pluginInstance;

        PluginFunctions pluginFunctions;
        Menu menu;
        SystemFunctions systemFunctions;

        public SystemFunctions SysFunc
        {
            get { return systemFunctions; }
        }
        public PluginFunctions PluginFunc
        {
            get { return pluginFunctions; }
        }
        public Menu PluginMenu
        {
            get { return menu; }
        }
        /// <summary>
        /// The tables and function sets must exist before UpdateInstance, which forwards the
        /// pointer to them, and the pointer must be set before Initialize, so the plugin can call
        /// the host during initialization.
        /// </summary>
        unsafe public PluginHost(IPlugin plugin, TPWPInstance* Instance)
        {
            timers = new Dictionary<uint, Timer>();
            invokers = new Dictionary<uint, Invoker>();
            synchronizers = new Dictionary<uint, SynchronizeProc>();
            systemFunctions = new SystemFunctions();
            pluginFunctions = new PluginFunctions();
            menu = new Menu();
            UpdateInstance(Instance);
            try
            {
                pluginInstance = plugin.CreateNewInstance();
                pluginInstance.Initialize(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "LibPWSPlugin2Net");
                // Rethrowing makes the constructor fail, so NewPluginHost catches it, stores no
                // host and returns 0.
                throw ex;
            }
        }

        unsafe public Invoker CreateInvoker()
        {
            Debug.WriteLine("PWSPlugin2Net::PluginHost::CreateInvoker: called");
            // Linear scan for the lowest unused key: with keys 0, 1 and 3 in use it picks 2, and
            // the new invoker gets the current instance pointer.
            for (uint i = 0; i < uint.MaxValue - 1; i++)
            {
                if (!invokers.ContainsKey(i))
                {
                    Invoker iv = new Invoker(instance, i);
                    invokers.Add(i, iv);
                    return iv;
                }
            }
            return null;
        }


        unsafe public void Callback_PluginFunction(TPWPInstance* Instance, List<RTValue> param, RTValue retval, uint wParam)
        {
            UpdateInstance(Instance);
            // An unknown wParam is ignored without error, leaving retval as the host passed it.
            if (pluginFunctions.Exists(wParam))
                try
                {
                    pluginFunctions.Call(wParam, param, retval);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString(), "LibPWSPlugin2Net");
                    throw ex;
                }
        }
        unsafe public void Callback_Timer(TPWPInstance* Instance, uint wTimerID, uint nParam)
        {
            UpdateInstance(Instance);
            // wTimerID is not used for the lookup; only nParam selects the timer.
            if (timers.ContainsKey(nParam))
                try
                {
                    timers[nParam].Call();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString(), "LibPWSPlugin2Net");
                    throw ex;
                }
        }
        unsafe public void Callback_Invoke(TPWPInstance* Instance, exit_state_t state, RTValue retval, uint nCallbackKey)
        {
            UpdateInstance(Instance);
            if (invokers.ContainsKey(nCallbackKey))
            {
                try
                {
                    invokers[nCallbackKey].Callback(state, retval);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString(), "LibPWSPlugin2Net");
                    throw ex;
                }
                // Reached only when Callback returns normally, so the key can then be reused by
                // CreateInvoker.
                invokers.Remove(nCallbackKey);
            }
        }
        unsafe public void Callback_Menu(TPWPInstance* Instance, String pcMenu)
        {
            UpdateInstance(Instance);
            try
            {
                // Unlike the other callbacks, there is no existence check here; menu.Call receives
                // every menu string.
                menu.Call(pcMenu);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "LibPWSPlugin2Net");
                throw ex;
            }
        }

        unsafe public int Callback_Synchronize(TPWPInstance* Instance, uint nCallbackKey)
        {
            UpdateInstance(Instance);
            SynchronizeProc proc;
            // The entry is taken and removed under the lock, but the proc runs outside it, so
            // other threads calling Synchronize are not held up while it runs. An unknown key
            // gives -1, the same value CallSynchronizeProc returns when no host exists.
            lock (synchronizers)
            {
                if (!synchronizers.ContainsKey(nCallbackKey))
                    return -1;
                proc = synchronizers[nCallbackKey];
                synchronizers.Remove(nCallbackKey);
            }
            int retval;
            try
            {
                retval = proc();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "LibPWSPlugin2Net");
                throw ex;
            }
            return retval;
        }
        public delegate int SynchronizeProc();

        /// <summary>
        /// Registers proc under the lowest free key and asks the host to call back with that key
        /// on its own thread, through PWCSynchronizeProc. It may be called from any thread.
        /// </summary>
        unsafe public void Synchronize(SynchronizeProc proc)
        {
            uint key = 0;
            lock (synchronizers)
            {
                // Picks the lowest pending-free key: with 0 and 1 pending, the key is 2. Keys are
                // freed by Callback_Synchronize, so they are reused.
                while (synchronizers.ContainsKey(key))
                    key++;
                synchronizers.Add(key, proc);
            }
            // The proc is registered before the host is asked, so a callback that arrives
            // immediately still finds its entry.
            var synchronize = (PWPSynchronize)Marshal.GetDelegateForFunctionPointer(instance->Synchronize, typeof(PWPSynchronize));
            synchronize(instance, key);
        }

        /// <summary>
        /// Stores the host's current pointer and hands it to every part that calls the host.
        /// </summary>
        unsafe public void UpdateInstance(TPWPInstance* Instance)
        {
            instance = Instance;
            systemFunctions.UpdateInstance(Instance);
            pluginFunctions.UpdateInstance(Instance);
            menu.UpdateInstance(Instance);
            // Pending invokers hold the pointer too, so they are refreshed along with the function
            // sets.
            foreach (Invoker invoker in invokers.Values)
                invoker.UpdateInstance(Instance);
        }
        void DestroyPluginInstance()
        {
            try
            {
                pluginInstance.Destroy();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "LibPWSPlugin2Net");
                throw ex;
            }
            DestroyTimers();
        }
        void DestroyTimers()
        {
            foreach (Timer timer in timers.Values)
            {
                timer.Destroy();
            }
        }
        /// <summary>
        /// Same show-and-rethrow handling as the callbacks, for use elsewhere in the class.
        /// </summary>
        internal void ExceptionHandler(Exception ex)
        {
            MessageBox.Show(ex.ToString(), "LibPWSPlugin2Net");
            throw ex;
        }
        [HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)] bool disposing)
		{
			// Disposing destroys the plugin instance and then the timers; the other path destroys
			// only the timers.
			if (disposing)
			{
				this.DestroyPluginInstance();
			}
			else
			{
				this.DestroyTimers();
			}
		}        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
