/*
 * Stands in for the diagnostics agent (a host program): its plug-in manager holds the plug-in
 * instances the host gives it, and the agent creates and starts a plug-in as it loads one.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.Common.Utilities.BaseClasses;

namespace Torritix.Client.Framework
{
    public class PluginManager : IPluginManager
    {
        private readonly List<object> _plugins = [];

        public void Register(object plugin) => _plugins.Add(plugin);

        public IEnumerable<T> FindPluginsByType<T>(PluginResolution resolution) => _plugins.OfType<T>();
    }

    public class Agent : IAgent
    {
        public PluginManager Plugins { get; } = new();

        public IPluginManager PluginManager => Plugins;

        /// <summary>
        /// Creates the plug-in with this agent, registers it and calls its OnStart.
        /// </summary>
        public T Start<T>() where T : BaseDiagnosticPlugin
        {
            var plugin = (T)Activator.CreateInstance(typeof(T), this)!;
            Plugins.Register(plugin);
            plugin.OnStart();
            return plugin;
        }
    }
}
