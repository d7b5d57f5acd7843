/*
 * Holds one menu entry's name and proc. Call passes the current name to the proc, and the Name
 * setter can change that name after construction.
 */
namespace PWSPlugin2Net
{
    public class MenuItem
    {
        public delegate void Proc(string item);

        internal unsafe TPWPInstance* instance;

        private string item;

        private Proc proc;

        public string Name
        {
            get
            {
                return item;
            }
            set
            {
                item = value;
            }
        }

        public MenuItem(string name, Proc menuProc)
        {
            item = name;
            proc = menuProc;
        }

        public unsafe void UpdateInstance(TPWPInstance* pluginInstance)
        {
            instance = pluginInstance;
        }

        public void Call()
        {
            // A null menuProc only fails here, at the first call.
            proc.Invoke(item);
        }
    }
}
