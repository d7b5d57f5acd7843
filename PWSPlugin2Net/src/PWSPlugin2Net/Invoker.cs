/*
 * Wraps one host invoker id: Invoke sends the type, function name and each argument's ToString
 * text to the host's Invoke function with that id. The host's later answer reaches Callback, which
 * converts the native exit state and hands it, with the result, to the proc saved by the latest
 * Invoke.
 */
namespace PWSPlugin2Net
{
    public class Invoker
    {
        public enum ExitState : int
        {
            Succeed = 1,
            Cancel = 2,
            FatalError = 3,

            /// <summary>
            /// Callback reports None for any native state other than 1, 2 or 3.
            /// </summary>
            None = 0
        }

        public enum Style : int
        {
            Invoke = 4,
            Interrupt = 5
        }

        public delegate void Proc(ExitState state, RTValue result);

        private unsafe TPWPInstance* instance;

        private uint id;

        private Proc callback;

        public unsafe Invoker(TPWPInstance* pluginInstance, uint invokerId)
        {
            instance = pluginInstance;
            id = invokerId;
        }

        public void Callback(exit_state_t exitState, RTValue result)
        {
            ExitState state = ExitState.None;
            if ((exit_state_t)1 == exitState)
            {
                state = ExitState.Succeed;
            }
            else if ((exit_state_t)2 == exitState)
            {
                state = ExitState.Cancel;
            }
            else if ((exit_state_t)3 == exitState)
            {
                state = ExitState.FatalError;
            }
            if (callback != null)
            {
                callback.Invoke(state, result);
            }
        }

        /// <summary>
        /// Asks the host to run fname with the arguments' strings; the host answers later through
        /// PWPInvokeProc with this invoker's id, which reaches Callback.
        /// </summary>
        public unsafe void Invoke(Style style, string type, string fname, Proc callback, object[] args)
        {
            // The proc is kept per invoker, not per call, so a second Invoke replaces it and any
            // later answer goes to the new one.
            this.callback = callback;
            // A null args array sends zero arguments, while a null element throws at ToString.
            int count = args == null ? 0 : args.Length;
            char** argv = stackalloc char*[count];
            PWPInvoke invoke = (PWPInvoke)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(instance->Invoke, typeof(PWPInvoke));
            // Strings made by mc are freed when it is disposed, so invoke must run inside this
            // block.
            using (msclr.interop.marshal_context mc = new msclr.interop.marshal_context())
            {
                for (int i = 0; i < count; i++)
                {
                    argv[i] = mc.StringToPtr(args[i].ToString());
                }
                invoke(instance, (uint)style, mc.StringToPtr(type), mc.StringToPtr(fname), argv, count, id);
            }
        }

        public unsafe void UpdateInstance(TPWPInstance* pluginInstance)
        {
            instance = pluginInstance;
        }
    }
}
