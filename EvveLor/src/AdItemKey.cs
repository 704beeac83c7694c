using System;

namespace EvveLor
{
    public struct AdItemKey
    {
        public readonly string Guid;       

        public AdItemKey(string guid)
        {
            Guid = guid;
        }

        public override int GetHashCode()
        {
            return Guid.GetHashCode();
        }

        public override bool Equals(Object obj)
        {
            if (obj is AdItemKey)
            {
                // Keys are equal when their Guid strings match with ordinal, case-sensitive
                // comparison; a default instance has a null Guid and GetHashCode throws on it.
                return ((AdItemKey)obj).Guid == Guid;
            }

            return false;
        }

        /// <summary>
        /// The right operand is an object, so comparing with a non-AdItemKey value is always false.
        /// </summary>
        public static bool operator ==(AdItemKey objA, Object objB)
        {
            return objA.Equals(objB);
        }

        public static bool operator !=(AdItemKey objA, Object objB)
        {
            return !objA.Equals(objB);
        }
    }
}
