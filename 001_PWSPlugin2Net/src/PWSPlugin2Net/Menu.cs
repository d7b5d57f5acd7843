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

        internal unsafe TPWPInstance* instance;

        /// <summary>
        /// Items keyed by name; names are case-sensitive and must be unique.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, MenuItem> items = new System.Collections.Generic.Dictionary<string, MenuItem>();

        public Menu()
        {
        }

        /// <summary>
        /// Pushes the new instance pointer down to every item so that none keeps a stale one.
        /// </summary>
        public unsafe void UpdateInstance(TPWPInstance* pluginInstance)
        {
            instance = pluginInstance;
            System.Collections.Generic.Dictionary<string, MenuItem>.ValueCollection.Enumerator enumerator = items.Values.GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    enumerator.Current.UpdateInstance(pluginInstance);
                }
                while (enumerator.MoveNext());
            }
        }

        /// <summary>
        /// An unknown name only writes a debug line and does not throw, for example "menu item Foo
        /// is not in items!".
        /// </summary>
        public void Call(string name)
        {
            if (!items.ContainsKey(name))
            {
                object[] obj = new object[2]
                {
                    "PWSPlugin2Net::Menu::Call",
                    name
                };
                System.Diagnostics.Debug.WriteLine("{0}: menu item {1} is not in items!", obj);
            }
            else
            {
                items[name].Call();
            }
        }
    }
}
