/*
 * Holds a workstation's name, addresses, workgroup and OS details; Equals and the == operator both
 * define identity as name plus workgroup.
 */
namespace EvveLor
{
    public class Workstation
    {
        public string Name = string.Empty;
        public string IPAddressv4 = string.Empty;
        public string IPAddressv6 = string.Empty;
        public string Workgroup = string.Empty;
        public string SystemPlatform = "Unknown";
        public string SystemServicePack = string.Empty;
        public int version_major = 0;
        public int version_minor = 0;

        public Workstation()
        {
        }
        public Workstation(string name, string workgroup, string systemPlatform, string systemServicePack)
        {
            Name = name;
            Workgroup = workgroup;
            SystemPlatform = systemPlatform;
            SystemServicePack = systemServicePack;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var other = obj as Workstation;
            if (ReferenceEquals(other, null))
                return false;

            // Both strings are compared ordinally, so names that differ only in case are not
            // equal.
            return Name == other.Name && Workgroup == other.Workgroup;
        }

        /// <summary>
        /// A constant hash keeps GetHashCode consistent with Equals under any casing, but it puts
        /// every workstation in one hash bucket, so hashed lookups scan all entries.
        /// </summary>
        public override int GetHashCode()
        {
            // We are not using name as a hash to handle the case where
            // the name is in upper or mixed case in the database
            return 1;
        }

        public static bool operator ==(Workstation a, Workstation b)
        {
            // The reference check comes first, so two null references compare equal before the
            // null test below.
            if (ReferenceEquals(a, b))
                return true;

            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;

            return (a.Name == b.Name && a.Workgroup == b.Workgroup);
        }

        public static bool operator !=(Workstation a, Workstation b)
        {
            return !(a == b);
        }
    }
}
