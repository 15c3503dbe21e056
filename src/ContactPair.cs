/*
 * Readonly value naming two numbered contacts in order, printed as "1-2". Equality compares both
 * points in order, so 1-2 and 2-1 are different pairs.
 */
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public readonly struct ContactPair
    {
        public ContactPair(int point1, int point2)
        {
            Point1 = point1;
            Point2 = point2;
        }

        [DataMember]
        [Scriptable]
        public int Point1 { get; }

        [DataMember]
        [Scriptable]
        public int Point2 { get; }

        [Scriptable]
        public static ContactPair Create(int point1, int point2)
        {
            return new ContactPair(point1, point2);
        }

        /// <summary>
        /// Swaps the order, so 5-1 becomes 1-5, which equals the original only when both points are
        /// the same.
        /// </summary>
        public ContactPair Reverse()
        {
            return new ContactPair(Point2, Point1);
        }

        [Scriptable]
        public override string ToString()
        {
            return $"{Point1}-{Point2}";
        }

        public bool Equals(ContactPair other)
        {
            // Delegates to the object overload through static object.Equals, which boxes both
            // values.
            return Equals(other, this);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ContactPair))
            {
                return false;
            }

            var pairObj = (ContactPair)obj;
            return pairObj.Point1 == Point1 && pairObj.Point2 == Point2;
        }

        public override int GetHashCode()
        {
            // The hash uses the sum, so reversed pairs such as 1-2 and 2-1 share a hash while
            // staying unequal.
            return (Point1 + Point2).GetHashCode();
        }
    }
}
