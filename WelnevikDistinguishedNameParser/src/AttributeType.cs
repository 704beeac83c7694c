/*
 * Parses and represents the type half of a distinguished-name attribute. The type is either a name
 * that starts with a letter or a dotted numeric OID, and an OID may carry an "OID." prefix. A
 * span-based state machine reads up to the '=' separator and hands back the type text and the rest
 * of the input after the '='. The span overload then looks the text up in a case-insensitive table
 * of shared instances and builds a new instance only for names not in it. The string overload is
 * the standalone entry point and rejects any text after the '=' or a trailing '='. Equality and
 * hashing ignore case, so "cn" and "CN" match.
 */
namespace Welnevik.DistinguishedNameParser
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;

    #endregion Using Directives

    /// <summary>
    ///     Possible types of an attribute in a DistinguishedName.
    /// </summary>
    public class AttributeType : IEquatable<AttributeType>
    {
        #region Fields

        /// <summary>
        /// Shared instances for the common short names. The parser returns these same objects
        /// whenever the scanned text matches one of them, in any case.
        /// </summary>
        public static readonly AttributeType CN = new AttributeType("CN", isOid: false);
        public static readonly AttributeType L = new AttributeType("L", isOid: false);
        public static readonly AttributeType ST = new AttributeType("ST", isOid: false);
        public static readonly AttributeType O = new AttributeType("O", isOid: false);
        public static readonly AttributeType OU = new AttributeType("OU", isOid: false);
        public static readonly AttributeType C = new AttributeType("C", isOid: false);
        public static readonly AttributeType STREET = new AttributeType("STREET", isOid: false);
        public static readonly AttributeType DC = new AttributeType("DC", isOid: false);
        public static readonly AttributeType UID = new AttributeType("UID", isOid: false);

        /// <summary>
        /// Maps a name to its shared instance, ignoring case, so "ou" and "OU" both yield OU.
        /// Parse(string) uses it as a fast path on the raw input, and the span overload uses it
        /// again after scanning.
        /// </summary>
        internal static readonly IImmutableDictionary<string, AttributeType> WellKnown = new Dictionary<string, AttributeType>(
            StringComparer.OrdinalIgnoreCase
        )
        {
            { CN.Type, CN },
            { L.Type, L },
            { ST.Type, ST },
            { O.Type, O },
            { OU.Type, OU },
            { C.Type, C },
            { STREET.Type, STREET },
            { DC.Type, DC },
            { UID.Type, UID }
        }.ToImmutableDictionary(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// States of the type scanner. DeterminingFormat skips leading whitespace and picks the OID
        /// form or the name form. The OID states alternate between needing one digit after each dot
        /// and accepting digits, dots, a space or '='. FoundSeparator stops the loop when '=' is
        /// read.
        /// </summary>
        private enum ParserState
        {
            DeterminingFormat,
            SeekingOidDigit,
            SeekingOidChar,
            SeekingNameChar,
            ConsumingTrailingSpaces,
            FoundSeparator
        }

        /// <summary>
        /// These are the only exact prefixes accepted before an OID. Mixed case such as "Oid.1"
        /// matches neither, so it is scanned as a name and fails at the '.'.
        /// </summary>
        private static readonly char[] OidPrefixUpperCase = new char[] { 'O', 'I', 'D', '.' };
        private static readonly char[] OidPrefixLowerCase = new char[] { 'o', 'i', 'd', '.' };

        #endregion Fields

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="AttributeType" /> class.
        /// </summary>
        /// <param name="type">The attribute type's name or string representation of its OID.</param>
        /// <param name="isOid">Whether the given type is a string representation of an OID.</param>
        private AttributeType(string type, bool isOid)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            IsOid = isOid;
            Type = type;
            // Once the prefix is stripped, OID text holds only digits and dots, so its ordinal
            // hash agrees with the case-insensitive Equals. Names use the case-insensitive hash so
            // that "cn" and "CN" hash alike.
            HashCode = isOid ? type.GetHashCode() : StringComparer.OrdinalIgnoreCase.GetHashCode(type);
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        ///     Gets this attribute type's attribute name or its OID string.
        /// </summary>
        private string Type { get; }

        private int HashCode { get; }

        private bool IsOid { get; }

        #endregion Properties

        #region Methods

        /// <summary>
        ///     Gets an <see cref="AttributeType" /> instance from an attribute type string, without the separator.
        /// </summary>
        public static AttributeType Parse(string type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            if (type.Length == 0)
            {
                throw new System.ArgumentException("type cannot be empty.");
            }

            // Fast path: a raw string equal to a well-known name, in any case, returns its shared
            // instance without scanning. Input with surrounding spaces misses this lookup and goes
            // through the scanner instead.
            if (!WellKnown.TryGetValue(type, out AttributeType parsedType))
            {
                try
                {
                    parsedType = Parse(type.AsSpan(), out System.ReadOnlySpan<char> remaining);
                    // The scanner stops at the first '=' and hands back what follows it. Input
                    // such as "CN=x" therefore leaves "x" here and is rejected.
                    if (!remaining.IsEmpty)
                    {
                        throw new FormatException("type " + type + " contained an attribute value: \"" + remaining.ToString() + "\".");
                    }

                    // A trailing '=' has nothing after it, so the remaining-text check above
                    // passes. This check catches input such as "foo=" instead.
                    if (type[type.Length - 1] == '=')
                    {
                        throw new FormatException("type " + type + " ended in invalid character '='.");
                    }
                }
                catch (FormatException ex)
                {
                    // Wraps every format error, including those thrown by the scanner, so the
                    // message names the whole input.
                    throw new System.FormatException("Failed to parse attribute type " + type + ": " + ex.Message);
                }
            }

            return parsedType;
        }

        /// <summary>
        /// Scans one attribute type from the start of the span. On success, type holds the name or
        /// the OID digits, without the "OID." prefix, leading whitespace or trailing spaces.
        /// remaining starts just after the '=', or is empty if the input ended first. A
        /// FormatException is thrown for a character that fits neither form, or when input ends
        /// before any type character or straight after a dot or the prefix.
        /// </summary>
        private static void Parse(System.ReadOnlySpan<char> attribute, out System.ReadOnlySpan<char> type, out bool isOid, out System.ReadOnlySpan<char> remaining)
        {
            int typeStart = 0;
            // Zero means no trailing space was seen. A space can only set this after at least one
            // type character has been read, so a real end position is never zero.
            int typeEnd = 0;
            int remainingStart = 0;
            int parsingIndex = 0;

            ParserState parserState = ParserState.DeterminingFormat;
            isOid = false;
            // True while the current OID component began with '0', so that a following nonzero
            // digit is rejected, as in "1.01".
            bool componentHasLeadingZero = false;
            while (parserState != ParserState.FoundSeparator && parsingIndex < attribute.Length)
            {
                var c = attribute[parsingIndex];
                switch (parserState)
                {
                    case ParserState.DeterminingFormat:
                        // Leading spaces and carriage returns are skipped before the type starts.
                        if (c.IsLdapV2Whitespace())
                        {
                            break;
                        }
                        else if (attribute.Slice(parsingIndex).StartsWith(OidPrefixUpperCase, System.StringComparison.Ordinal) || attribute.Slice(parsingIndex).StartsWith(OidPrefixLowerCase, System.StringComparison.Ordinal))
                        {
                            typeStart = parsingIndex;
                            parserState = ParserState.SeekingOidDigit;
                            // Jumps to the '.' of the prefix, and the increment at the end of the
                            // loop moves past it. typeStart skips all four prefix characters, so
                            // "OID.2.5" yields type "2.5".
                            parsingIndex += 3;
                            typeStart += 4;
                            isOid = true;
                        }
                        else if (char.IsDigit(c))
                        {
                            typeStart = parsingIndex;
                            if (c == '0')
                            {
                                componentHasLeadingZero = true;
                            }

                            // A bare leading digit starts an OID directly. That digit is already
                            // consumed, so the next state accepts more digits or a dot.
                            parserState = ParserState.SeekingOidChar;
                            isOid = true;
                        }
                        else if (c.IsAsciiLetter())
                        {
                            typeStart = parsingIndex;
                            parserState = ParserState.SeekingNameChar;
                        }
                        else
                        {
                            throw new FormatException(string.Format("Invalid char '{0}' at the start of attribute type.", c));
                        }

                        break;
                    // Entered after a dot or after the prefix, where exactly one digit must
                    // follow. "1..2" fails here, and "1." fails after the loop.
                    case ParserState.SeekingOidDigit:
                        if (char.IsDigit(c))
                        {
                            if (c == '0')
                            {
                                componentHasLeadingZero = true;
                            }

                            parserState = ParserState.SeekingOidChar;
                        }
                        else
                        {
                            throw new FormatException(string.Format("Non-digit character '{0}' at position {1} after period in OID string.", c, parsingIndex));
                        }

                        break;
                    case ParserState.SeekingOidChar:
                        // Only a plain space ends the type early. Its index becomes typeEnd, and
                        // every later character must be a space until the '='.
                        if (c == ' ')
                        {
                            typeEnd = parsingIndex;
                            parserState = ParserState.ConsumingTrailingSpaces;
                        }
                        else if (c == '=')
                        {
                            parserState = ParserState.FoundSeparator;
                        }
                        else if (c == '.')
                        {
                            componentHasLeadingZero = false;
                            parserState = ParserState.SeekingOidDigit;
                        }
                        else if (char.IsDigit(c) && c != '0' && componentHasLeadingZero)
                        {
                            throw new FormatException(string.Format("Invalid OID char '{0}' at position {1}: Cannot have a non-zero number with a leading zero.", c, parsingIndex));
                        }
                        else if (!char.IsDigit(c))
                        {
                            throw new FormatException(string.Format("Invalid character '{0}' at position {1} in OID string.", c, parsingIndex));
                        }

                        break;
                    case ParserState.SeekingNameChar:
                        if (c == ' ')
                        {
                            typeEnd = parsingIndex;
                            parserState = ParserState.ConsumingTrailingSpaces;
                        }
                        else if (c == '=')
                        {
                            parserState = ParserState.FoundSeparator;
                        }
                        else if (!c.IsAsciiLetter() && !char.IsDigit(c) && c != '-')
                        {
                            throw new FormatException(string.Format("Invalid character '{0}' at position {1}.", c, parsingIndex));
                        }

                        break;
                    case ParserState.ConsumingTrailingSpaces:
                        if (c == '=')
                        {
                            parserState = ParserState.FoundSeparator;
                        }
                        else if (c != ' ')
                        {
                            throw new FormatException(string.Format("Invalid character '{0}' at position {1}.", c, parsingIndex));
                        }

                        break;
                }

                // On '=' the index is left on the separator, so the code after the loop can cut
                // the type there and start remaining one character past it.
                if (parserState != ParserState.FoundSeparator)
                {
                    ++parsingIndex;
                }
            }

            if (parserState == ParserState.FoundSeparator)
            {
                // No trailing space was seen, so the type ends at the '='. For example, "CN =x"
                // set typeEnd to 2 at the space, while "CN=x" leaves it at zero and takes 2 here.
                if (typeEnd == 0)
                {
                    typeEnd = parsingIndex;
                }

                remainingStart = parsingIndex + 1;
            }
            else if (parserState == ParserState.SeekingOidChar || parserState == ParserState.SeekingNameChar || (parserState == ParserState.ConsumingTrailingSpaces && parsingIndex == attribute.Length))
            {
                // Input ran out while still inside the type or its trailing spaces, so the type
                // runs to the end and nothing remains.
                remainingStart = parsingIndex;
                if (typeEnd == 0)
                {
                    typeEnd = parsingIndex;
                }
            }
            else
            {
                // Reached when input ends in DeterminingFormat, meaning it was empty or held only
                // whitespace, or in SeekingOidDigit, meaning it ended right after a dot or the
                // prefix.
                throw new FormatException(string.Format("Parsing ended in invalid state {0} at position {1}.", parserState, parsingIndex));
            }

            remaining = remainingStart < attribute.Length ? attribute.Slice(remainingStart) : ReadOnlySpan<char>.Empty;
            type = attribute.Slice(typeStart, typeEnd - typeStart);
        }

        /// <summary>
        ///     Parses an attribute's type from the given <see cref="string" /> and advances the pointer past it.
        /// </summary>
        /// <param name="attribute">The attribute string as <see cref="System.String"/>.</param>
        /// <param name="remaining">Pointer after the attribute type's '=' separator.</param>
        internal static AttributeType Parse(System.ReadOnlySpan<char> attribute, out System.ReadOnlySpan<char> remaining)
        {
            // Scanning throws FormatException before any instance is built.
            Parse(attribute, out System.ReadOnlySpan<char> type, out bool isOid, out remaining);

            string typeString = type.ToString();
            // Well-known names map to their shared instances regardless of case, so a parsed "cn"
            // returns CN, and ToString then gives "CN".
            if (WellKnown.TryGetValue(typeString, out AttributeType wellKnownType))
            {
                return wellKnownType;
            }

            // Names outside the table keep the case they were written in, and ToString returns
            // that text.
            return new AttributeType(typeString, isOid);
        }

        /// <summary>
        ///     Returns whether or not this instance is equal to another object.
        /// </summary>
        /// <param name="obj">An <see cref="AttributeType" /> to compare with this instance, or an <see cref="string" /> which is a <see cref="AttributeType" />'s string representation.</param>
        /// <returns>Whether or not this instance is equal to another object.</returns>
        public override bool Equals(object obj) => ReferenceEquals(this, obj) || this.Equals(obj as AttributeType) || this.Equals(obj as string);

        /// <summary>
        ///     Returns whether or not this instance is equal to another instance.
        /// </summary>
        /// <param name="other">The other instance to compare with this instance.</param>
        /// <returns>Whether or not this instance is equal to another instance.</returns>
        public bool Equals(AttributeType other) => other != null && (this.IsOid && this.Type == other.Type || StringComparer.OrdinalIgnoreCase.Equals(this.Type, other.Type));

        /// <summary>
        ///     Returns whether or not this instance is equal to the given value.
        /// </summary>
        /// <param name="other">The string to compare with this instance.</param>
        /// <returns>Whether or not this instance is equal to the given value.</returns>
        public bool Equals(string other) => other != null && (this.IsOid && this.Type == other || StringComparer.OrdinalIgnoreCase.Equals(this.Type, other));

        /// <summary>
        ///     Gets a hash code for this instance.
        /// </summary>
        /// <returns>A hash code for this instance.</returns>
        public override int GetHashCode() => HashCode;

        /// <summary>
        ///     Returns this attribute type's name or its OID string.
        /// </summary>
        /// <returns>A string for this instance.</returns>
        public override string ToString() => Type;

        #endregion Methods
    }
}
