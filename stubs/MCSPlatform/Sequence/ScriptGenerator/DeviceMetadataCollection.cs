// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.ScriptGenerator): the instruments of a node.
using System.Collections.Generic;
using System.Linq;

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    /// <summary>
    /// The instruments of a node; two collections are equal when they hold the same instruments
    /// in the same order.
    /// </summary>
    public class DeviceMetadataCollection : List<DeviceInfo>
    {
        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj is DeviceMetadataCollection other && this.SequenceEqual(other);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return Count;
        }
    }
}
