namespace Welnevik.DistinguishedNameParser
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Text;

    #endregion Using Directives

    /// <summary>
    ///     Relative distinguished names represent a "branch" or "tree node" in a <see cref="DistinguishedName" />.
    /// </summary>
    public class RelativeDistinguishedName : IEquatable<RelativeDistinguishedName>
    {
        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="RelativeDistinguishedName" /> class.
        /// </summary>
        private RelativeDistinguishedName(ImmutableDictionary<AttributeType, AttributeValue> attributes)
        {
            this.Attributes = attributes;

            // Add a hash code from the dictionary, make sure it's the same for the same items regardless
            // of order.
            int hashCode = 0;
            // Per-attribute hashes are combined with XOR, which does not depend on order, because
            // dictionary enumeration order is not fixed.
            foreach (var attribute in this.Attributes)
            {
                var type = attribute.Key;
                var value = attribute.Value;

                int attributeHash = 1265339359;
                attributeHash = (attributeHash * -1521134295) + type.GetHashCode();
                attributeHash = (attributeHash * -1521134295) + value.GetHashCode();

                hashCode ^= attributeHash & 0x7FFFFFFF;
            }

            this.HashCode = hashCode;
        }

        #endregion Constructors

        #region Properties

        public IImmutableDictionary<AttributeType, AttributeValue> Attributes { get; }

        private int HashCode { get; }

        #endregion Properties

        #region Methods

        private static void ParseAttribute(System.ReadOnlySpan<char> attributeString, out System.ReadOnlySpan<char> remaining, out AttributeType type, out AttributeValue value)
        {
            try
            {
                type = AttributeType.Parse(attributeString, out remaining);
            }
            catch (System.FormatException ex)
            {
                throw new System.FormatException("attribute type: " + ex.Message);
            }

            if (remaining.IsEmpty)
            {
                throw new System.FormatException("No attribute value after attribute type.");
            }

            try
            {
                value = AttributeValue.Parse(remaining, out remaining);
            }
            catch (System.FormatException ex)
            {
                throw new System.FormatException("attribute value: " + ex.Message);
            }
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="RelativeDistinguishedName"/> class from a string.
        /// </summary>
        /// <param name="rdnString">The relative distinguished name as <see cref="System.String"/>.</param>
        /// <param name="remaining">Pointer at the separator following the relative distinguished name.</param>
        internal static RelativeDistinguishedName Parse(System.ReadOnlySpan<char> rdnString, out System.ReadOnlySpan<char> remaining)
        {
            var builder = ImmutableDictionary.CreateBuilder<AttributeType, AttributeValue>();

            remaining = rdnString;
            do
            {
                AttributeType type = null;

                try
                {
                    ParseAttribute(remaining, out remaining, out type, out AttributeValue value);
                    // Adding a duplicate type throws ArgumentException, which is reported below as
                    // a repeated attribute type.
                    builder.Add(type, value);
                }
                catch (System.FormatException ex)
                {
                    throw new System.FormatException(string.Format("attribute {0}: {1}", builder.Count, ex.Message));
                }
                catch (System.ArgumentException)
                {
                    throw new System.FormatException(string.Format("attribute {0}: Attribute type {1} appears twice.", builder.Count, type != null ? type.ToString() : "(null)"));
                }

                if (!remaining.IsEmpty && remaining[0] == '+')
                {
                    remaining = remaining.Slice(1);

                    if (remaining.IsEmpty)
                    {
                        throw new System.FormatException(string.Format("attribute {0}: No attribute following '+'.", builder.Count - 1));
                    }
                }
            } while (!remaining.IsEmpty && remaining[0] != ',' && remaining[0] != ';');

            return new RelativeDistinguishedName(builder.ToImmutable());
        }

        /// <summary>
        ///     Generates a new <see cref="DistinguishedName" /> with this RDN as the first, and a new parent.
        /// </summary>
        /// <param name="newParent">A <see cref="DistinguishedName" /> to inherit the parent from.</param>
        public DistinguishedName WithParent(DistinguishedName newParent) => new DistinguishedName(newParent.Rdns.Insert(0, this));

        /// <summary>
        ///     Returns whether or not this instance is equal to another object.
        /// </summary>
        /// <param name="obj">A <see cref="RelativeDistinguishedName" /> to compare with this instance.</param>
        /// <returns>Whether or not this instance is equal to another object.</returns>
        public override bool Equals(object obj) => ReferenceEquals(this, obj) || Equals(obj as RelativeDistinguishedName);

        /// <summary>
        ///     Returns whether or not this instance is equal to another instance.
        /// </summary>
        /// <param name="other">The other instance to compare with this instance.</param>
        /// <returns>Whether or not this instance is equal to another instance.</returns>
        public bool Equals(RelativeDistinguishedName other)
        {
            // Equal hash codes are required first. Then every attribute here must be present in
            // other with an equal value; types are matched through the dictionary's hash and
            // Equals.
            if (other == null || other.HashCode != this.HashCode)
            {
                return false;
            }

            foreach (var attribute in this.Attributes)
            {
                if (!other.Attributes.TryGetValue(attribute.Key, out AttributeValue otherAttribute) || !otherAttribute.Equals(attribute.Value))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        ///     Gets a hash code for this instance.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode;
        }

        /// <summary>
        ///     An override which prints out the attributes as distinguished name attribute pairs rather than unordered keys and values.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            foreach (var attribute in Attributes)
            {
                AttributeType type = attribute.Key;
                AttributeValue value = attribute.Value;
                builder.AppendFormat("{0}={1}+", type, value);
            }

            // Removes the trailing '+'. With no attributes the builder is empty, and this call
            // would throw.
            builder.Remove(builder.Length - 1, 1);

            return builder.ToString();
        }

        #endregion Methods
    }
}
