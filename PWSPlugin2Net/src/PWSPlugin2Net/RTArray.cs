/*
 * Holds a native array pointer; nothing here copies or frees its target.
 */
namespace PWSPlugin2Net
{
    public class RTArray
    {
        internal unsafe IRTArray* NativeArray;

        public unsafe RTArray(IRTArray* nativeArray)
        {
            NativeArray = nativeArray;
        }
    }
}
