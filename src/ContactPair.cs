using PrisaDex.MLInfrastructure;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// A pair of hall contact points
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public readonly struct ContactPair
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="point1">The first point, can be a source or a sense point</param>
        /// <param name="point2">The second point, can be a source or a sense point</param>
        public ContactPair(int point1, int point2)
        {
            Point1 = point1;
            Point2 = point2;
        }

        /// <summary>
        /// The first point
        /// </summary>
        [DataMember]
        [Scriptable]
        public int Point1 { get; }

        /// <summary>
        /// The second point
        /// </summary>
        [DataMember]
        [Scriptable]
        public int Point2 { get; }

        /// <summary>
        /// Create a new contact pair
        /// </summary>
        /// <param name="point1">The first point</param>
        /// <param name="point2">The second point</param>
        /// <returns>The contact pair</returns>
        [Scriptable]
        public static ContactPair Create(int point1, int point2)
        {
            return new ContactPair(point1, point2);
        }

        /// <summary>
        /// Reverses the direction of the contact pair
        /// </summary>
        /// <returns>A contact pair with reversed direction</returns>
        public ContactPair Reverse()
        {
            // Swapping the points flips the excitation or sense direction, for example 1-3 becomes
            // 3-1.
            return new ContactPair(Point2, Point1);
        }

        /// <inheritdoc />
        [Scriptable]
        public override string ToString()
        {
            // Produces text such as "1-3" with the points in stored order.
            return $"{Point1}-{Point2}";
        }

        /// <inheritdoc />
        public bool Equals(ContactPair other)
        {
            // Forwards to the object overload, which boxes both values; the argument order does
            // not matter because the comparison is symmetric.
            return Equals(other, this);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (!(obj is ContactPair contactPair))
                return false;

            // Equality compares the points in order, so 1-2 and its Reverse 2-1 are different
            // pairs even though they share contacts.
            return (contactPair.Point1 == Point1) && (contactPair.Point2 == Point2);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The sum ignores order, so a pair and its reverse share a hash code; that is allowed
            // because equal pairs still hash alike, and such lookups just fall back to Equals.
            return (Point1 + Point2).GetHashCode();
        }
    }
}
