using System;
using Welnevik.DistinguishedNameParser;
using Xunit;

namespace Tests
{
    public class DistinguishedNameTests
    {
        static string Print(string dn) => DistinguishedName.Parse(dn).ToString();

        [Fact]
        public void EscapesAreKeptOrDecodedAndPrintedBackEscaped()
        {
            Assert.Equal(@"CN=Doe\, Jane,DC=lab", Print(@"CN=Doe\, Jane,DC=lab"));
            Assert.Equal(@"CN=a\+b\=c\#\<\>\;\""\\", Print(@"CN=a\+b\=c\#\<\>\;\""\\"));
            Assert.Equal(@"CN=Doe\, Jane", Print("CN=\"Doe, Jane\""));
            Assert.Equal(@"CN=\ x\ ", Print(@"CN=\ x\ "));
            Assert.Equal("CN=a b,DC=c", Print(" CN = a b  , DC = c "));
            // Hex escapes decode as UTF-8; a decoded special character, '\' or '"' is escaped again.
            Assert.Equal(@"CN=café\,€", Print(@"CN=caf\c3\A9\2C\E2\82\AC"));
            Assert.Equal(@"CN=a\\b\""", Print(@"CN=a\5Cb\22"));
            Assert.Equal(@"CN=café\,b", Print(@"CN=""caf\C3\A9\,b"""));
            // The Active Directory characters (line feed, carriage return, '/') stay as upper-case hex escapes.
            Assert.Equal(@"CN=a\0A\0D\2Fb/", Print(@"CN=a\0a\0d\2fb/"));
        }

        [Fact]
        public void PlusMakesMultiValuedRdnsAndSemicolonSeparatesLikeComma()
        {
            var dn = DistinguishedName.Parse("CN=a+UID=b;DC=c");
            Assert.Equal(2, dn.Rdns.Count);
            Assert.Equal(2, dn.Rdns[0].Attributes.Count);
            Assert.Equal("b", dn.Rdns[0].Attributes[AttributeType.UID].ToString());
            Assert.Equal("DC=c", dn.Rdns[1].ToString());
            Assert.Equal(dn, DistinguishedName.Parse(dn.ToString()));
        }

        [Fact]
        public void OidTypesAndHexValues()
        {
            Assert.Equal("2.5.4.3=x", Print("OID.2.5.4.3=x"));
            Assert.Equal(DistinguishedName.Parse("oid.1.0.2=x"), DistinguishedName.Parse("1.0.2=X"));
            Assert.NotEqual(DistinguishedName.Parse("2.5.4.3=x"), DistinguishedName.Parse("CN=x"));
            Assert.Equal("CN=#04026869,DC=c", Print("CN=#04026869,DC=c"));
        }

        [Theory]
        [InlineData("CN=a,", "relative distinguished name 0: no relative distinguished name following ','")]
        [InlineData("CN=a;", "following ';'")]
        [InlineData("CN=a+", "attribute 0: No attribute following '+'")]
        [InlineData("CN=a,DC", "relative distinguished name 1: attribute 0: No attribute value after attribute type")]
        [InlineData("CN=a+CN=b", "attribute 1: Attribute type CN appears twice")]
        [InlineData("=x", "attribute type: Invalid char '='")]
        [InlineData("Oid.1=x", "Invalid character '.' at position 3")]
        [InlineData("1.02=x", "leading zero")]
        [InlineData("1..2=x", "Non-digit character '.' at position 2")]
        [InlineData("CN=a=b", "attribute value: Unescaped character '=' at position 1")]
        [InlineData("CN=\"a\" b", "Non-space characters follow quoted value")]
        [InlineData("CN=\"ab", "invalid state SeekingQuotedChar at position 3")]
        [InlineData(@"CN=\zz", "Invalid escape sequence for character 'z' at position 1")]
        [InlineData(@"CN=\C3", "Invalid UTF-8 byte sequence of length 1 starting at 0")]
        [InlineData("CN=#0", "invalid state SeekingSecondHexChar")]
        [InlineData("CN=#zz", "Invalid hexadecimal character 'z' at position 1")]
        [InlineData("CN=#,DC=c", "The attribute value is empty")]
        public void MalformedInputThrowsNamingWhereItFailed(string dn, string message)
        {
            var ex = Assert.Throws<FormatException>(() => DistinguishedName.Parse(dn));
            Assert.Contains("Failed to parse \"" + dn + "\"", ex.Message);
            Assert.Contains(message, ex.Message);
        }

        [Fact]
        public void EqualityIgnoresCaseAndMultiValuedOrderButNotRdnOrder()
        {
            var dn = DistinguishedName.Parse("CN=Jane+UID=jd,OU=Sales,DC=lab");
            var same = DistinguishedName.Parse("uid=JD+cn=jane;ou=SALES;dc=LAB");
            Assert.Equal(dn, same);
            Assert.Equal(dn.GetHashCode(), same.GetHashCode());
            Assert.Equal(DistinguishedName.Parse(@"CN=a\,b"), DistinguishedName.Parse(@"CN=a\2cb"));
            Assert.NotEqual(DistinguishedName.Parse("CN=a,DC=b"), DistinguishedName.Parse("DC=b,CN=a"));
            Assert.NotEqual(DistinguishedName.Parse("CN=a"), DistinguishedName.Parse("CN=a+UID=b"));
        }

        [Fact]
        public void ParentDescendantAndWithParent()
        {
            var dn = DistinguishedName.Parse("CN=a,OU=b,DC=c");
            var parent = DistinguishedName.GetParentDistinguishedName(dn);
            Assert.Equal("OU=b,DC=c", parent.ToString());
            Assert.Equal(DistinguishedName.Empty, DistinguishedName.GetParentDistinguishedName(DistinguishedName.Parse("DC=c")));
            Assert.Equal(DistinguishedName.Empty, DistinguishedName.Parse(""));

            Assert.True(dn.IsDescendantOf(parent));
            Assert.True(dn.IsDescendantOf(DistinguishedName.Parse("dc=C")));
            Assert.True(dn.IsDescendantOf(DistinguishedName.Empty));
            Assert.True(DistinguishedName.Empty.IsDescendantOf(DistinguishedName.Empty));
            Assert.False(dn.IsDescendantOf(dn));
            Assert.False(parent.IsDescendantOf(dn));
            Assert.False(dn.IsDescendantOf(DistinguishedName.Parse("OU=x,DC=c")));

            Assert.Equal("CN=a,DC=other", dn.Rdns[0].WithParent(DistinguishedName.Parse("DC=other")).ToString());
        }
    }
}
