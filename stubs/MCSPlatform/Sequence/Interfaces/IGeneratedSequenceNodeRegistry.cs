// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.Interfaces): the registry of sequence nodes.
using System.Collections.Generic;
using System.Linq;
using PrisaDex.MCSPlatform.Sequence.Models;

namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    /// <summary>Where plug-ins register the node groups and node types the user can add.</summary>
    public interface IGeneratedSequenceNodeRegistry
    {
        /// <summary>Adds a group of nodes.</summary>
        void AddGroup(string name, object image);

        /// <summary>Registers a node type.</summary>
        void Register(StepNodeInfo nodeInfo);
    }

    /// <summary>Holds the registered groups and nodes.</summary>
    public class GeneratedSequenceNodeRegistry : IGeneratedSequenceNodeRegistry
    {
        private readonly Dictionary<string, object> groups = new Dictionary<string, object>();
        private readonly List<StepNodeInfo> nodes = new List<StepNodeInfo>();

        /// <summary>The group names, in the order they were added.</summary>
        public IEnumerable<string> Groups => groups.Keys;

        /// <summary>The registered nodes, in the order they were registered.</summary>
        public IReadOnlyList<StepNodeInfo> Nodes => nodes;

        public void AddGroup(string name, object image)
        {
            groups[name] = image;
        }

        public void Register(StepNodeInfo nodeInfo)
        {
            nodes.Add(nodeInfo);
        }

        /// <summary>The nodes listed under <paramref name="group"/>.</summary>
        public IEnumerable<StepNodeInfo> NodesOf(string group) => nodes.Where(n => n.Group == group);
    }
}
