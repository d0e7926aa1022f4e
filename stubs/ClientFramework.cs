/*
 * Stands in for the agent's client framework: the plug-in attributes and the agent's interfaces.
 */
namespace Torritix.Client.Framework.Common
{
    public enum PluginResolution
    {
        Default
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute(string id, string name) : Attribute
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string? Version { get; set; }
        public string? Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginRequiresAttribute : Attribute
    {
        public string? Id { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    using Torritix.Client.Framework.Common;

    public interface IPluginManager
    {
        IEnumerable<T> FindPluginsByType<T>(PluginResolution resolution);
    }

    public interface IAgent
    {
        IPluginManager PluginManager { get; }
    }
}
