namespace PWSPlugin2Net
{
    public interface IPlugin //The main interface of plugin
    {
        /// <summary>
        /// Called once per plugin host; the result is initialized with that host.
        /// </summary>
        IPluginInstance CreateNewInstance(); //Create an instance of plugin
        void Destroy();
    }
    public interface IPluginInstance //An instance of a plugin
    {
        void Initialize(PluginHost host);
        void Destroy();
    }
}
