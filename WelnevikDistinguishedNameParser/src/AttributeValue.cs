/*
 * Parses and holds the value half of a distinguished-name attribute. One state machine reads plain
 * strings, double-quoted strings, backslash escapes and '#' hex strings, and stores the result in
 * an escaped form. Special characters inside quotes gain a backslash, runs of \XX escapes are
 * decoded as UTF-8 and re-escaped only where needed, and hex strings are kept as written. Parsing
 * stops at the first unescaped '+', ',' or ';', which is left at the start of the remaining span
 * for the caller. Equality and hashing both compare that stored form using the current culture,
 * ignoring case.
 */
namespace Welnevik.DistinguishedNameParser
{
    #region Using Directives

    using System;
    using System.Text;

    #endregion Using Directives

    /// <summary>
    ///     Represents an attribute's value in a <see cref="RelativeDistinguishedName" />.
    /// </summary>
    public class AttributeValue : IEquatable<AttributeValue>, IEquatable<string>
    {
        #region Fields

        /// <summary>
        /// UTF-8 with throwing fallbacks, so a malformed run of escaped bytes raises
        /// DecoderFallbackException instead of being replaced. The parser turns that exception into
        /// a FormatException that gives the source position.
        /// </summary>
        private static readonly Encoding Utf8ExceptionFallbacks = Encoding.GetEncoding(
            "utf-8",
            new EncoderExceptionFallback(),
            new DecoderExceptionFallback()
        );

        /// <summary>
        /// SeekingEscapedChar follows a backslash. The two hex states read digit pairs, either for
        /// a '#' string or for \XX escapes. ConsumingTrailingSpaces holds back spaces until it is
        /// known whether more value text follows.
        /// </summary>
        private enum ParserState
        {
            DeterminingFormat,
            SeekingEscapedChar,
            SeekingFirstHexChar,
            SeekingSecondHexChar,
            SeekingStringChar,
            SeekingQuotedChar,
            ConsumingTrailingSpaces,
            FoundSeparator
        }

        #endregion Fields

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="AttributeValue" />
        ///     class.
        /// </summary>
        /// <param name="value">The attribute value.</param>
        private AttributeValue(string value)
        {
            Value = value;
            // Uses the same comparer as Equals, so values that compare equal also hash alike. The
            // hash is computed once because Value is never changed.
            HashCode = StringComparer.CurrentCultureIgnoreCase.GetHashCode(Value);
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        ///     Gets the value for this <see cref="AttributeValue" /> instance.
        /// </summary>
        private string Value { get; }

        private int HashCode { get; }

        #endregion Properties

        #region Methods

        /// <summary>
        ///     Gets an <see cref="AttributeValue" /> instance from a <see cref="string"/>, without the separator.
        /// </summary>
        public static AttributeValue Parse(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            if (value.Length == 0)
            {
                throw new System.ArgumentException("value cannot be empty.");
            }

            try
            {
                var parsedValue = Parse(value.AsSpan(), out ReadOnlySpan<char> remaining);
                // A non-empty remainder always starts with a separator, so "a,b" leaves ",b" and
                // is rejected as a standalone value.
                if (!remaining.IsEmpty)
                {
                    throw new FormatException("value had more characters after parsing: \"" + remaining.ToString() + "\".");
                }
                return parsedValue;
            }
            catch (FormatException ex)
            {
                // Wraps every format error so that the message names the whole input.
                throw new FormatException("Error while parsing attribute value \"" + value + "\": " + ex.Message);
            }
        }

        /// <summary>
        ///     Parses an attribute value from the given <see cref="string" /> and advances the pointer past it.
        /// </summary>
        /// <param name="valueString">The attribute value as <see cref="System.String"/>.</param>
        /// <param name="remaining">Pointer at the separator following the value.</param>
        internal static AttributeValue Parse(ReadOnlySpan<char> valueString, out ReadOnlySpan<char> remaining)
        {
            // Converts one hex digit of either case to a number from 0 to 15. Every caller passes
            // characters already checked with IsHex.
            int toNibble(char hexChar)
            {
                if (hexChar >= '0' && hexChar <= '9')
                {
                    return hexChar - '0';
                }
                else if (hexChar >= 'A' && hexChar <= 'F')
                {
                    return 10 + hexChar - 'A';
                }
                else if (hexChar >= 'a' && hexChar <= 'f')
                {
                    return 10 + hexChar - 'a';
                }
                else
                {
                    throw new System.ArgumentException(string.Format("Invalid hex char {0}", hexChar), nameof(hexChar));
                }
            }

            // Index of the first space in a run of spaces inside an unquoted value, so those
            // spaces can be copied back if more text follows them.
            int valueEnd = 0;
            int parsingIndex = 0;

            ParserState parserState = ParserState.DeterminingFormat;
            // Set once an opening quote is read. Escapes inside the quotes return to the quoted
            // state, and any text other than spaces after the closing quote is rejected.
            bool quoted = false;
            // Marks a '#' hex string. Its digits are copied as written and never decoded.
            bool hashStarted = false;
            // A run of consecutive \XX escapes is being collected. sequenceStart is the index of
            // its first backslash, and when the run ends it is decoded from the source span, not
            // from the builder.
            bool byteSequenceStarted = false;
            int sequenceStart = -1;
            StringBuilder valueBuilder = new StringBuilder();

            while (parserState != ParserState.FoundSeparator && parsingIndex < valueString.Length)
            {
                // Kept so the byte-run check after the switch can tell when a run of hex escapes
                // has just ended.
                ParserState previousParserState = parserState;
                var c = valueString[parsingIndex];
                switch (parserState)
                {
                    case ParserState.DeterminingFormat:
                        if (c.IsLdapV2Whitespace())
                        {
                            break;
                        }
                        else if (c == '\\')
                        {
                            parserState = ParserState.SeekingEscapedChar;
                            // The backslash is kept in the builder, and it is removed again if the
                            // escape turns out to be hex.
                            valueBuilder.Append(c);
                        }
                        else if (c == '#')
                        {
                            parserState = ParserState.SeekingFirstHexChar;
                            hashStarted = true;
                            valueBuilder.Append(c);
                        }
                        else if (c == '"')
                        {
                            // The opening quote itself is not stored.
                            quoted = true;
                            parserState = ParserState.SeekingQuotedChar;
                        }
                        else if (c.IsAttributeSeparator())
                        {
                            throw new FormatException("The attribute value is empty.");
                        }
                        else if (c.IsSpecialChar())
                        {
                            // '#' is handled above, so only '=', '<' and '>' reach this branch.
                            throw new FormatException(string.Format("Unescaped character '{0}' at the start of attribute value.", c));
                        }
                        else
                        {
                            parserState = ParserState.SeekingStringChar;
                            valueBuilder.Append(c);
                        }

                        break;
                    case ParserState.SeekingEscapedChar:
                        // A character escape is stored as the backslash plus the character, so
                        // "\," stays "\,".
                        if (c == '\\' || c == '\"' || c == ' ' || c.IsSpecialChar())
                        {
                            parserState = quoted ? ParserState.SeekingQuotedChar : ParserState.SeekingStringChar;
                            valueBuilder.Append(c);
                        }
                        else if (c.IsHex())
                        {
                            if (!byteSequenceStarted)
                            {
                                byteSequenceStarted = true;
                                // parsingIndex - 1 is the backslash, so the slice for the run
                                // starts with it.
                                sequenceStart = parsingIndex - 1;
                            }

                            // Drops the backslash appended earlier. The decoded bytes are written
                            // to the builder when the run ends.
                            valueBuilder.Remove(valueBuilder.Length - 1, 1);
                            parserState = ParserState.SeekingSecondHexChar;
                            break;
                        }
                        else
                        {
                            throw new FormatException(string.Format("Invalid escape sequence for character '{0}' at position {1}.", c, parsingIndex));
                        }

                        break;
                    case ParserState.SeekingFirstHexChar:
                        if (c.IsAttributeSeparator())
                        {
                            if (valueBuilder.Length == 1)
                            {
                                // Only "#" is in the builder, so input such as "#," has no digits.
                                throw new FormatException("The attribute value is empty.");
                            }

                            parserState = ParserState.FoundSeparator;
                        }
                        else if (c.IsHex())
                        {
                            parserState = ParserState.SeekingSecondHexChar;
                            valueBuilder.Append(c);
                        }
                        else
                        {
                            throw new FormatException(string.Format("Invalid hexadecimal character '{0}' at position {1}.", c, parsingIndex));
                        }

                        break;
                    case ParserState.SeekingSecondHexChar:
                        if (c.IsHex())
                        {
                            if (hashStarted)
                            {
                                // Hex strings continue pair by pair. An odd number of digits
                                // either ends the input in SeekingSecondHexChar or meets a non-hex
                                // character, and both cases fail.
                                parserState = ParserState.SeekingFirstHexChar;
                            }
                            else if (valueString.Length > (parsingIndex + 1) && valueString[parsingIndex + 1] == '\\')
                            {
                                parserState = ParserState.SeekingEscapedChar;
                                valueBuilder.Append('\\');
                                // The look-ahead backslash is consumed here, inside quotes too, so
                                // consecutive hex escapes are decoded as one byte sequence. It is
                                // appended so the byte-sequence code below can strip it if the
                                // next escape turns out not to be hex.
                                ++parsingIndex;
                            }
                            else if (quoted)
                            {
                                parserState = ParserState.SeekingQuotedChar;
                            }
                            else
                            {
                                parserState = ParserState.SeekingStringChar;
                            }
                        }
                        else
                        {
                            throw new FormatException(string.Format("Invalid hexadecimal character '{0}' at position {1}.", c, parsingIndex));
                        }

                        // Only the digits of a '#' string are stored here. Escape digits are
                        // decoded later from the source.
                        if (hashStarted)
                        {
                            valueBuilder.Append(c);
                        }

                        break;
                    case ParserState.SeekingStringChar:
                        if (c == '\\')
                        {
                            parserState = ParserState.SeekingEscapedChar;
                            valueBuilder.Append(c);
                        }
                        else if (c.IsAttributeSeparator())
                        {
                            parserState = ParserState.FoundSeparator;
                        }
                        else if (c == ' ')
                        {
                            // Trailing spaces are not stored yet. If a separator or the end
                            // follows they are dropped; otherwise ConsumingTrailingSpaces copies
                            // them back.
                            valueEnd = parsingIndex;
                            parserState = ParserState.ConsumingTrailingSpaces;
                        }
                        else if (c == '"' || c.IsSpecialChar())
                        {
                            // An unescaped quote or special character in the middle of a plain
                            // value is rejected.
                            throw new FormatException(string.Format("Unescaped character '{0}' at position {1}.", c, parsingIndex));
                        }
                        else
                        {
                            valueBuilder.Append(c);
                        }

                        break;
                    case ParserState.SeekingQuotedChar:
                        if (c == '"')
                        {
                            // The closing quote is dropped, and only spaces may follow it before a
                            // separator or the end.
                            parserState = ParserState.ConsumingTrailingSpaces;
                        }
                        else
                        {
                            if (c == '\\')
                            {
                                // The backslash is appended below along with the character, as in
                                // the unquoted case.
                                parserState = ParserState.SeekingEscapedChar;
                            }
                            else if (c.IsSpecialChar())
                            {
                                // Special characters need no escape inside quotes but are stored
                                // escaped, so a quoted "a,b" becomes a\,b.
                                valueBuilder.Append('\\');
                            }

                            valueBuilder.Append(c);
                        }
                        break;
                    case ParserState.ConsumingTrailingSpaces:
                        if (c.IsAttributeSeparator())
                        {
                            // The spaces skipped so far are discarded.
                            parserState = ParserState.FoundSeparator;
                        }
                        else if (c.IsSpecialChar() || c == '"')
                        {
                            throw new FormatException(string.Format("Unescaped character '{0}' at position {1}.", c, parsingIndex));
                        }
                        else if (c != ' ' && quoted)
                        {
                            throw new FormatException("Non-space characters follow quoted value.");
                        }
                        else if (c != ' ')
                        {
                            if (c == '\\')
                            {
                                parserState = ParserState.SeekingEscapedChar;
                            }
                            else
                            {
                                parserState = ParserState.SeekingStringChar;
                            }

                            // The spaces were inside the value, so they are copied back from the
                            // source together with this character. For example, "a  b" sets
                            // valueEnd to 1, and at 'b' (index 3) the slice from 1 of length 3, "
                            // b", is appended.
                            var subValue = valueString.Slice(valueEnd, parsingIndex - valueEnd + 1);
                            for (int i = 0; i < subValue.Length; ++i)
                            {
                                valueBuilder.Append(subValue[i]);
                            }
                        }
                        break;
                }

                if (parserState != ParserState.FoundSeparator)
                {
                    // On a separator the index stays on it, so remaining begins with the
                    // separator.
                    ++parsingIndex;
                }

                if (byteSequenceStarted)
                {
                    string trailingString = "";
                    int byteSequenceEnd = -1;
                    if (previousParserState == ParserState.SeekingSecondHexChar && parserState != ParserState.SeekingEscapedChar)
                    {
                        // The run ends when its second hex digit is not followed by another
                        // backslash. The index has already moved past that digit, so the length
                        // covers every backslash and digit. For example, "\C3\A9x" has
                        // sequenceStart 0 and, after the '9', parsingIndex 6, which gives the
                        // slice "\C3\A9".
                        byteSequenceEnd = parsingIndex - sequenceStart;
                    }
                    else if (previousParserState == ParserState.SeekingEscapedChar && parserState != ParserState.SeekingSecondHexChar)
                    {
                        // If we're currently breaking out of the hex sequence with an escape character, we need to strip the last backslash from the builder.
                        trailingString = valueBuilder.ToString(valueBuilder.Length - 2, 2);
                        valueBuilder.Remove(valueBuilder.Length - 2, 2);

                        // The lookahead backslash and the escaped character are the last two
                        // characters read, so they are left out of the run. For example, "\41\,"
                        // reaches index 5 and gives a run length of 3 ("\41"), and "\," is
                        // appended after the decoded 'A'.
                        byteSequenceEnd = parsingIndex - sequenceStart - 2;
                    }

                    if (byteSequenceEnd != -1)
                    {
                        byteSequenceStarted = false;

                        var sequence = valueString.Slice(sequenceStart, byteSequenceEnd);
                        // Each byte comes from a backslash and two hex digits, so the run length
                        // is a multiple of three; "\C3\A9" yields bytes 0xC3 and 0xA9, decoded as
                        // one character.
                        byte[] bytes = new byte[sequence.Length / 3];
                        for (int i = 0; i < sequence.Length; i += 3)
                        {
                            int higherNibble = toNibble(sequence[i + 1]) * 0x10;
                            int lowerNibble = toNibble(sequence[i + 2]);

                            bytes[i / 3] = (byte)(higherNibble + lowerNibble);
                        }

                        try
                        {
                            var unescaped = Utf8ExceptionFallbacks.GetChars(bytes);
                            foreach (var unescapedChar in unescaped)
                            {
                                // Newline, carriage return and '/' are written back as uppercase
                                // hex escapes, so '/' becomes \2F.
                                if (unescapedChar.IsActiveDirectoryEscapedChar())
                                {
                                    char[] hexChars = new char[]
                                    {
                                        '0', '1', '2', '3',
                                        '4', '5', '6', '7',
                                        '8', '9', 'A', 'B',
                                        'C', 'D', 'E', 'F'
                                    };

                                    char[] charArray = new char[]
                                    {
                                        '\\',
                                        hexChars[(byte)unescapedChar >> 4],
                                        hexChars[(byte)unescapedChar & 0x0F]
                                    };
                                    valueBuilder.Append(charArray);
                                }
                                else
                                {
                                    // Other decoded special characters, backslash and quote get a
                                    // leading backslash, so the stored form stays escaped.
                                    if (unescapedChar.IsSpecialChar() || unescapedChar == '\\' || unescapedChar == '"')
                                    {
                                        valueBuilder.Append('\\');
                                    }

                                    valueBuilder.Append(unescapedChar);
                                }
                            }

                            // The non-hex escape that ended the run goes after the decoded text,
                            // which keeps the source order.
                            if (trailingString != "")
                            {
                                valueBuilder.Append(trailingString);
                            }
                        }
                        catch (DecoderFallbackException ex)
                        {
                            // ex.Index is a byte offset and each byte spans three source
                            // characters, so the position points at the backslash of the bad byte.
                            throw new FormatException(
                                string.Format("Invalid UTF-8 byte sequence of length {0} starting at {1}.",
                                    ex.BytesUnknown.Length,
                                    sequenceStart + (ex.Index * 3)
                                )
                            );
                        }
                    }
                }
            }

            if (parserState == ParserState.FoundSeparator)
            {
                // The separator is not consumed here, unlike the '=' after an attribute type; the
                // caller reads it.
                remaining = valueString.Slice(parsingIndex);
            }
            else if (parserState == ParserState.SeekingFirstHexChar && valueBuilder.Length == 1)
            {
                // A lone "#" at the end of the input is as empty as one followed by a separator.
                throw new FormatException("The attribute value is empty.");
            }
            else if (parserState == ParserState.SeekingFirstHexChar ||
                parserState == ParserState.SeekingStringChar ||
                parserState == ParserState.ConsumingTrailingSpaces && parsingIndex == valueString.Length)
            {
                // The input ended in a complete state: a hex string with whole pairs, an unquoted
                // string, or spaces after a value or a closing quote.
                remaining = ReadOnlySpan<char>.Empty;
            }
            else
            {
                // Reached when the input ends inside an escape, in the middle of a hex pair,
                // inside quotes, or before any value character, as with empty or whitespace-only
                // input.
                throw new FormatException(string.Format("Parsing ended in invalid state {0} at position {1}.", parserState, parsingIndex));
            }

            // The stored text is the escaped form built above, which is also what ToString
            // returns.
            return new AttributeValue(valueBuilder.ToString());
        }

        /// <summary>
        ///     Returns whether or not this instance is equal to another object.
        /// </summary>
        /// <param name="obj">A <see cref="AttributeValue" /> to compare with this instance, or an <see cref="string" />.</param>
        /// <returns>Whether or not this instance is equal to another object.</returns>
        public override bool Equals(object obj) => ReferenceEquals(this, obj) || this.Equals(obj as AttributeValue) || this.Equals(obj as string);

        /// <summary>
        ///     Returns whether or not this instance is equal to another instance.
        /// </summary>
        /// <param name="other">The other instance to compare with this instance.</param>
        /// <returns>Whether or not this instance is equal to another instance.</returns>
        public bool Equals(AttributeValue other) => other != null && StringComparer.CurrentCultureIgnoreCase.Equals(this.Value, other.Value);

        /// <summary>
        ///     An override which uses
        ///     <see cref="Value" /> to generate a hash code.
        /// </summary>
        /// <returns>A hash code for this instance.</returns>
        public override int GetHashCode() => HashCode;

        /// <summary>
        ///     Returns whether or not this instance is equal to the given value.
        /// </summary>
        /// <param name="other">The string to compare with this instance.</param>
        /// <returns>Whether or not this instance is equal to the given value.</returns>
        public bool Equals(string other)
        {
            if (other == null)
            {
                return false;
            }

            // Compares against the stored escaped form, so matching a value parsed from "a\,b"
            // needs the string "a\,b".
            return StringComparer.CurrentCultureIgnoreCase.Equals(this.Value, other);
        }

        /// <summary>
        ///     Returns the <see cref="Value" /> string, with its special characters escaped.
        /// </summary>
        /// <returns>A string for this instance.</returns>
        public override string ToString() => this.Value;
        #endregion Methods
    }
}
