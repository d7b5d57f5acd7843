/*
 * Holds a native value pointer; nothing here copies or frees its target.
 */
namespace PWSPlugin2Net
{
    public class RTValue
    {
        internal unsafe IRTValue* value;

        public unsafe RTValue(IRTValue* nativeValue)
        {
            value = nativeValue;
        }
    }
}
