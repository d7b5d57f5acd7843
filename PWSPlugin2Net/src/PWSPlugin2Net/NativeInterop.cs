namespace PWSPlugin2Net
{
    /// <summary>
    /// Conversions between the host's ANSI strings and managed strings, and the release of the
    /// unmanaged memory that the interop helpers hold.
    /// </summary>
    internal static unsafe class NativeInterop
    {
        /// <summary>
        /// A null pointer gives null.
        /// </summary>
        public static string ToManagedString(sbyte* text)
        {
            using (msclr.interop.marshal_context mc = new msclr.interop.marshal_context())
            {
                return mc.PtrToString(text);
            }
        }

        /// <summary>
        /// Converts count bytes in the platform's ANSI encoding (UTF-8 under Mono).
        /// </summary>
        public static string ToManagedString(sbyte* text, uint count)
        {
            return new string(text, 0, (int)count, System.Text.Encoding.Default);
        }

        /// <summary>
        /// Frees memory that Marshal.AllocHGlobal gave.
        /// </summary>
        public static void FreeMemory(void* memory)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal((System.IntPtr)memory);
        }
    }
}
