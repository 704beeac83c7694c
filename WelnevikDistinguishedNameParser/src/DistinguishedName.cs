namespace Welnevik.DistinguishedNameParser
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Text;

    #endregion Using Directives

    /// <summary>
    ///     Class which represents a distinguished name with support for parsing from and
    ///     converting to a string.
    /// </summary>
    public class DistinguishedName : IEquatable<DistinguishedName>
    {
        #region Fields

        public static readonly DistinguishedName Empty;

        #endregion Fields

        #region Constructors

        static DistinguishedName()
        {
            // Set in the static constructor so that Empty exists before any instance is used.
            Empty = new DistinguishedName(ImmutableList<RelativeDistinguishedName>.Empty);
        }

        #endregion Constructors

        #region Properties

        private int HashCode { get; }

        public ImmutableList<RelativeDistinguishedName> Rdns { get; }

        #endregion Properties

        #region Methods

        /// <summary>
        ///     Initializes a new instance of the <see cref="DistinguishedName" /> class from a string.
        /// </summary>
        /// <param name="dn">The distinguished name.</param>
        public static DistinguishedName Parse(string dn)
        {
            if (dn == null)
            {
                throw new System.ArgumentNullException(nameof(dn));
            }

            // An empty string gives a name with no RDNs, which is the same as Empty.
            if (dn.Length == 0)
            {
                return new DistinguishedName(ImmutableList<RelativeDistinguishedName>.Empty);
            }

            var listBuilder = ImmutableList.CreateBuilder<RelativeDistinguishedName>();

            System.ReadOnlySpan<char> remainingDn = dn.AsSpan();
            do
            {
                try
                {
                    var rdn = RelativeDistinguishedName.Parse(remainingDn, out remainingDn);
                    listBuilder.Add(rdn);
                }
                catch (System.FormatException ex)
                {
                    throw new System.FormatException(string.Format("Failed to parse \"{0}\" at relative distinguished name {1}: {2}", dn, listBuilder.Count, ex.Message));
                }

                if (!remainingDn.IsEmpty)
                {
                    // The separator left by the RDN parser is ',' or ';'. A trailing separator
                    // with nothing after it is rejected.
                    char separator = remainingDn[0];
                    remainingDn = remainingDn.Slice(1);

                    if (remainingDn.IsEmpty)
                    {
                        throw new System.FormatException(string.Format("Failed to parse \"{0}\" at relative distinguished name {1}: no relative distinguished name following '{2}'.", dn, listBuilder.Count - 1, separator));
                    }
                }
            } while (!remainingDn.IsEmpty);

            return new DistinguishedName(listBuilder.ToImmutable());
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="DistinguishedName" /> class.
        /// </summary>
        internal DistinguishedName(ImmutableList<RelativeDistinguishedName> rdns)
        {
            this.Rdns = rdns;

            int hashCode = -1288606268;
            foreach (var rdn in this.Rdns)
            {
                // The hash depends on RDN order, matching Equals, which compares RDNs by position.
                hashCode = (hashCode * -1521134295) + rdn.GetHashCode();
            }

            this.HashCode = hashCode;
        }

        /// <summary>
        ///     Gets the parent <see cref="DistinguishedName" />.
        /// </summary>
        public static DistinguishedName GetParentDistinguishedName(DistinguishedName dn)
        {
            // The first RDN is the leaf. Removing it gives the parent, and a single-RDN or empty
            // name has Empty as its parent.
            int rdnCount = dn.Rdns.Count;
            return new DistinguishedName(rdnCount < 2
                ? ImmutableList<RelativeDistinguishedName>.Empty
                : dn.Rdns.GetRange(1, rdnCount - 1));
        }

        /// <summary>
        ///     Returns whether or not this instance is a descendant (member) of the given <see cref="DistinguishedName" />.
        /// </summary>
        /// <param name="possibleAncestor">The distinguishedName which might be an ancestor of this instance.</param>
        /// <returns>Whether or not this instance is a descendant (member) of the given <see cref="DistinguishedName" />.</returns>
        public bool IsDescendantOf(DistinguishedName possibleAncestor)
        {
            if (possibleAncestor == null)
            {
                throw new System.ArgumentNullException(nameof(possibleAncestor));
            }

            // Every name, including Empty itself, counts as a descendant of the empty name.
            if (possibleAncestor.Rdns.Count == 0)
            {
                return true;
            }

            if (possibleAncestor.Rdns.Count >= this.Rdns.Count)
            {
                return false;
            }

            // Ancestor RDNs are matched against this name's last RDNs. For example, with 4 RDNs
            // here and 2 in the ancestor, indices 2 and 3 are compared with 0 and 1.
            int skipCount = this.Rdns.Count - possibleAncestor.Rdns.Count;
            for (int rdnIndex = skipCount; rdnIndex < this.Rdns.Count; ++rdnIndex)
            {
                var subordinateRdn = this.Rdns[rdnIndex];
                var ancestorRdn = possibleAncestor.Rdns[rdnIndex - skipCount];
                if (!subordinateRdn.Equals(ancestorRdn))
                {
                    return false;
                }
            }

            return true;
        }

        private static string RdnsToDnString(ImmutableList<RelativeDistinguishedName> rdns)
        {
            StringBuilder dnBuilder = new StringBuilder();
            foreach (var rdn in rdns)
            {
                foreach (var attribute in rdn.Attributes)
                {
                    AttributeType type = attribute.Key;
                    AttributeValue value = attribute.Value;
                    dnBuilder.Append(type);
                    dnBuilder.Append('=');
                    dnBuilder.Append(value);
                    dnBuilder.Append('+');
                }

                // Turns the RDN's trailing '+' into ','. An RDN with no attributes would overwrite
                // the previous character instead.
                dnBuilder[dnBuilder.Length - 1] = ',';
            }

            // Don't leave a trailing ',' if we added any RDNs.
            if (rdns.Count > 0)
            {
                dnBuilder.Remove(dnBuilder.Length - 1, 1);
            }

            return dnBuilder.ToString();
        }

        /// <summary>
        ///     Returns whether or not this instance is equal to another object.
        /// </summary>
        /// <param name="obj">A <see cref="DistinguishedName" /> to compare with this instance.</param>
        /// <returns>Whether or not this instance is equal to another object.</returns>
        public override bool Equals(object obj) => ReferenceEquals(this, obj) || Equals(obj as DistinguishedName);

        /// <summary>
        ///     Returns whether or not this instance is equal to another instance.
        /// </summary>
        /// <param name="other">The other instance to compare with this instance.</param>
        /// <returns>Whether or not this instance is equal to another instance.</returns>
        public bool Equals(DistinguishedName other)
        {
            // The cheap hash and count checks run before comparing RDNs one by one.
            if (other == null || this.HashCode != other.HashCode || this.Rdns.Count != other.Rdns.Count)
            {
                return false;
            }

            for (int rdnIndex = 0; rdnIndex < other.Rdns.Count; ++rdnIndex)
            {
                if (!this.Rdns[rdnIndex].Equals(other.Rdns[rdnIndex]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        ///     Gets a hash code for this instance.
        /// </summary>
        public override int GetHashCode() => HashCode;

        /// <summary>
        ///     An override which builds the distinguished name string from its relative distinguished names, with escaped characters.
        /// </summary>
        public override string ToString() => RdnsToDnString(Rdns);

        #endregion Methods
    }
}
