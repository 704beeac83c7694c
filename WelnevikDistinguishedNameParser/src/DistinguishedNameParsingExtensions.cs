/*
 * Character tests that the attribute type and value parsers use to classify input.
 */
namespace Welnevik.DistinguishedNameParser
{
    internal static class DistinguishedNameParsingExtensions
    {
        internal static bool IsHex(this char c) => c >= '0' && c <= '9' || c >= 'A' && c <= 'F' || c >= 'a' && c <= 'f';

        internal static bool IsAsciiLetter(this char c)
        {
            int lc = c;
            // Setting bit 0x20 turns ASCII uppercase into lowercase, so 'A' (0x41) becomes 'a'
            // (0x61).
            lc |= 0x20;
            return lc >= 'a' && lc <= 'z';
        }

        internal static bool IsLdapV2Whitespace(this char c) => c == '\r' || c == ' ';

        internal static bool IsSpecialChar(this char c) => c == '#' || c == '=' || IsAttributeSeparator(c) || c == '<' || c == '>';

        internal static bool IsAttributeSeparator(this char c) => c == '+' || c == ',' || c == ';';

        internal static bool IsActiveDirectoryEscapedChar(this char c) => c == '\n' || c == '\r' || c == '/';
    }
}
