/*
 * Maps numeric function ids to managed procs. Exists answers whether an id is known, and Call runs
 * the matching proc with the argument list and the result holder.
 */
namespace PWSPlugin2Net
{
    public class PluginFunctions
    {
        public delegate void Proc(System.Collections.Generic.List<RTValue> args, RTValue result);

        internal unsafe TPWPInstance* instance;

        private readonly System.Collections.Generic.Dictionary<uint, Proc> functions = new System.Collections.Generic.Dictionary<uint, Proc>();

        public PluginFunctions()
        {
        }

        public unsafe void UpdateInstance(TPWPInstance* pluginInstance)
        {
            instance = pluginInstance;
        }

        /// <summary>
        /// Marshalled as a single byte, so a native caller reads a one-byte bool.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool Exists(uint id)
        {
            return functions.ContainsKey(id);
        }

        public void Call(uint id, System.Collections.Generic.List<RTValue> args, RTValue result)
        {
            // An unknown id returns silently and leaves result as given.
            if (functions.ContainsKey(id))
            {
                functions[id].Invoke(args, result);
            }
        }
    }
}
