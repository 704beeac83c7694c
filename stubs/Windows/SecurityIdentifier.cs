// Stand-in for System.Security.Principal.SecurityIdentifier, which throws
// PlatformNotSupportedException off Windows. Holds a binary SID (as AD's objectSID gives it) and
// offers what Group and User call: the S-R-I-S... string form, the binary form and IsWellKnown.
// Compiled into EvveLor, where it takes the place of the framework's type (warning CS0436).
using System.Collections.Generic;
using System.Linq;

namespace System.Security.Principal
{
    public sealed class SecurityIdentifier
    {
        private static readonly Dictionary<WellKnownSidType, string> WellKnownSids = new Dictionary<WellKnownSidType, string>
        {
            [WellKnownSidType.EnterpriseControllersSid] = "S-1-5-9",
        };

        private readonly byte[] binaryForm;

        public SecurityIdentifier(byte[] binaryForm, int offset)
        {
            if (binaryForm == null)
            {
                throw new ArgumentNullException(nameof(binaryForm));
            }
            // Revision byte, sub-authority count, 6-byte authority, then 4 bytes per sub-authority.
            if (binaryForm.Length - offset < 8 || binaryForm[offset] != 1 || binaryForm.Length - offset < 8 + 4 * binaryForm[offset + 1])
            {
                throw new ArgumentException("The binary form is not a valid SID.", nameof(binaryForm));
            }
            this.binaryForm = binaryForm.Skip(offset).Take(8 + 4 * binaryForm[offset + 1]).ToArray();
        }

        public int BinaryLength => binaryForm.Length;

        public void GetBinaryForm(byte[] binaryForm, int offset)
        {
            Array.Copy(this.binaryForm, 0, binaryForm, offset, this.binaryForm.Length);
        }

        public bool IsWellKnown(WellKnownSidType type)
        {
            if (!WellKnownSids.TryGetValue(type, out string sid))
            {
                throw new ArgumentException($"{type} is not known to this stand-in.", nameof(type));
            }
            return sid == ToString();
        }

        public override string ToString()
        {
            long authority = 0;
            for (int i = 2; i < 8; i++)
            {
                authority = (authority << 8) | binaryForm[i];
            }
            var parts = new List<string> { "S", binaryForm[0].ToString(), authority.ToString() };
            for (int i = 8; i < binaryForm.Length; i += 4)
            {
                parts.Add(BitConverter.ToUInt32(binaryForm, i).ToString());
            }
            return string.Join("-", parts);
        }
    }
}
