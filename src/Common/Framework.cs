using System;
using System.Collections.Generic;

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Marks the method of a diagnostic plugin that runs its tests
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DiagnosticMethodAttribute : Attribute
    {
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Declares a class as a plugin of the agent
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string? Version { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>
    /// Names a plugin that must be loaded before the plugin it annotates
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginRequiresAttribute : Attribute
    {
        public string? Id { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The agent that loads the plugins
    /// </summary>
    public interface IAgent
    {
        IPluginManager PluginManager { get; }
    }

    /// <summary>
    /// Finds the plugins the agent has loaded
    /// </summary>
    public interface IPluginManager
    {
        IEnumerable<T> FindPluginsByType<T>();
    }
}
