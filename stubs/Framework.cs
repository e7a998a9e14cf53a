// Stand-in for the TechHub agent's client framework: the attribute by which the host finds a
// plug-in, and the agent that it hands to the plug-in's constructor.
using System;

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Marks a class as a plug-in that the host loads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public string Version { get; set; }

        public string Description { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The agent that hosts the plug-ins.
    /// </summary>
    public interface IAgent
    {
    }
}
