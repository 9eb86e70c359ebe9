/*
 * Plugin lifecycle: Start receives a PluginConfig and Stop takes no arguments.
 */
using Princess.Game.Config;

namespace Princess.Plugin
{
    public interface IPlugin
    {
        void Start( PluginConfig config );
        void Stop();
    }
}
