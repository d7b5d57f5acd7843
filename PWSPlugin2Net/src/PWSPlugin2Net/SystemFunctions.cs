/*
 * Holds the current plugin instance pointer, which UpdateInstance replaces. It also has a private
 * id-to-Invoker dictionary and a debug-log helper that prefixes each message with the class name.
 */
namespace PWSPlugin2Net
{
    public class SystemFunctions
    {
        internal unsafe TPWPInstance* instance;

        private readonly System.Collections.Generic.Dictionary<uint, Invoker> invokers = new System.Collections.Generic.Dictionary<uint, Invoker>();

        public SystemFunctions()
        {
        }

        public unsafe void UpdateInstance(TPWPInstance* pluginInstance)
        {
            instance = pluginInstance;
        }

        private void DBG(string message)
        {
            System.Diagnostics.Debug.WriteLine("PWSPlugin.SystemFunctions: " + message);
        }
    }
}
