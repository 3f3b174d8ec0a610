// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.Models): what the node registry knows of a node type.
using System;
using PrisaDex.MCSPlatform.Sequence.Enums;

namespace PrisaDex.MCSPlatform.Sequence.Models
{
    /// <summary>Describes a node type the user can add to a sequence.</summary>
    public class StepNodeInfo
    {
        /// <summary>Describes <paramref name="nodeType"/>, shown as <paramref name="name"/> in <paramref name="group"/>.</summary>
        public StepNodeInfo(Type nodeType, NodeCategory category, string name, string description, string group, object icon = null)
        {
            NodeType = nodeType;
            Category = category;
            Name = name;
            Description = description;
            Group = group;
            Icon = icon;
        }

        /// <summary>The node's type.</summary>
        public Type NodeType { get; }

        /// <summary>The node's category.</summary>
        public NodeCategory Category { get; }

        /// <summary>The title shown to the user.</summary>
        public string Name { get; }

        /// <summary>The description shown to the user.</summary>
        public string Description { get; }

        /// <summary>The group the node is listed under.</summary>
        public string Group { get; }

        /// <summary>The icon (an image resource, passed on as is).</summary>
        public object Icon { get; }
    }
}
