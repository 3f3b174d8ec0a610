// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.Models): the saved forms of a sequence.
using System.Collections.Generic;
using System.Runtime.Serialization;
using PrisaDex.MCSPlatform.Models;

namespace PrisaDex.MCSPlatform.Sequence.Models
{
    /// <summary>A saved measurement sequence: its nodes in order.</summary>
    [DataContract(Namespace = "")]
    public class ProfileSequence
    {
        /// <summary>The nodes of the sequence.</summary>
        [DataMember]
        public List<Node> Nodes { get; set; } = new List<Node>();
    }

    /// <summary>A list of nodes, as copied or saved apart from a sequence.</summary>
    [DataContract(Namespace = "")]
    public class NodeList
    {
        /// <summary>The nodes.</summary>
        [DataMember]
        public List<Node> Nodes { get; set; } = new List<Node>();
    }
}
