namespace EvveLor
{
    using Welnevik.DistinguishedNameParser;
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices.Protocols;

    /// <summary>
    /// Base type for directory entries synced by GUID; equality compares only the GUID string and
    /// the runtime type, so a moved or renamed entry with the same GUID is still equal.
    /// </summary>
    public class LdapObject : IEquatable<LdapObject>
    {
        #region Properties

        public DistinguishedName Dn { get; private set; } = DistinguishedName.Empty;

        /// <summary>
        /// Should be System.Guid object but keeping as string for legacy purposes. Should be fixed in a breaking change update.
        /// </summary>
        public string Guid { get; private set; } = string.Empty;

        /// <summary>
        /// Should be a System.Guid object but keeping as string for legacy purposes. Should be fixed in a breaking change update
        /// </summary>
        public string ParentGuid { get; private set; } = string.Empty;

        #endregion

        #region Constructors
        public LdapObject(DistinguishedName dn, string guid, string parentGuid)
        {
            Dn = dn;
            Guid = guid;
            ParentGuid = parentGuid;
        }
        #endregion Constructors

        #region Methods
        public bool Equals(LdapObject other)
        {
            if (other is null)
                return false;

            if (this.GetType() != other.GetType())
                return false;

            // Ordinal, case-sensitive comparison, so both sides must produce the GUID hex string
            // with the same letter case.
            return Guid == other.Guid;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            return Equals(obj as LdapObject);
        }

        public static bool operator ==(LdapObject a, LdapObject b)
        {
            if (ReferenceEquals(a, b))
                return true;

            if (a is null || b is null)
                return false;

            return a.Equals(b);
        }

        public static bool operator !=(LdapObject a, LdapObject b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            int hashCode = -1435045011;
            // Only the GUID is hashed, as Equals compares only the GUID, so a moved or renamed
            // entry still finds itself in a hash set or dictionary key.
            hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Guid);
            return hashCode;
        }

        public override string ToString()
        {
            string output = this.Dn.ToString() + "\nGuid: " + Guid + "\nParentGuid: " + ParentGuid;
            return output;
        }

        protected static T GetRequiredAttribute<T>(SearchResultEntry entry, string key)
        {
            DirectoryAttribute dirAttribute = entry.Attributes[key];
            if ((dirAttribute != null) && (dirAttribute.Count > 0))
            {
                // Only the first value of a multi-valued attribute is returned.
                return (T)dirAttribute.GetValues(typeof(T))[0];
            }

            // Callers catch KeyNotFoundException to skip an entry, so a missing or empty required
            // attribute must surface as this type.
            throw new KeyNotFoundException(key);
        }

        protected static T GetOptionalAttributeOrDefault<T>(SearchResultEntry entry, string key, T defaultValue = default)
        {
            // Unlike the required variant, a present attribute with zero values is not caught here
            // and the index will throw.
            if (entry.Attributes.Contains(key))
            {
                return (T)(entry.Attributes[key].GetValues(typeof(T))[0]);
            }
            else
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when objectGUID or parentGUID is absent; the DN comes from
        /// the entry itself.
        /// </summary>
        protected static void GetRequiredSearchResultEntryAttributes(
            SearchResultEntry entry,
            out DistinguishedName dn,
            out string guid,
            out string parentGuid)
        {
            dn = DistinguishedName.Parse(entry.DistinguishedName);
            guid = Service.ByteArrayToHexString(GetRequiredAttribute<byte[]>(entry, "objectGUID"));
            parentGuid = Service.ByteArrayToHexString(GetRequiredAttribute<byte[]>(entry, "parentGUID"));
        }

        #endregion Methods
    }
}
