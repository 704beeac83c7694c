using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EvveLor
{
    /// <summary>
    /// This is taken almost directly from https://github.com/dotnet/runtime/pull/14525/files#diff-d2c4dbcb00b7937bcd97d61f71664c4337b7e3818a6287ce3a8cd36f1974cc61R120
    ///
    /// This should work in .NET 4.5.1
    /// </summary>
    public static class CertificateHelpers
    {
        // On Unix, certificate chains must be loaded via file, so we accommodate PEM
        // data for them.They are delimited with the BEGIN and END CERTIFICATE lines,
        // which we can find as raw byte data without decoding the content between.
        private static readonly byte[] PemCertificateHeader = Encoding.ASCII.GetBytes("-----BEGIN CERTIFICATE-----");
        /// <summary>
        /// Header and footer are matched as raw ASCII bytes, so the base64 body between them is
        /// never decoded here.
        /// </summary>
        private static readonly byte[] PemCertificateFooter = Encoding.ASCII.GetBytes("-----END CERTIFICATE-----");

        /// <summary>
        /// This only handles certificates, not keys, so it won't find a key that was before or after the certificate block.
        /// </summary>
        private static ICollection<X509Certificate2> ParsePemEncodedCertificates(byte[] certificateBytes)
        {
            List<X509Certificate2> certificates = new List<X509Certificate2>();

            var remainingSpan = certificateBytes.AsSpan();
            int matchIndex = remainingSpan.IndexOf(PemCertificateHeader);
            // Each pass consumes one header-to-footer block; the footer is searched from the start
            // of the remaining span, so a footer before the header yields a negative length and
            // Slice throws.
            while (matchIndex != -1)
            {
                int endIndex = remainingSpan.IndexOf(PemCertificateFooter);
                if (endIndex == -1)
                {
                    throw new FormatException("-----END CERTIFICATE----- missing in PEM-encoded certificate.");
                }

                // Slice covers the header through the end of the footer; for a header at 0 and
                // footer at 500 with a 25-byte footer, the length is 525.
                X509Certificate2 certificate = new X509Certificate2(remainingSpan.Slice(matchIndex, endIndex + PemCertificateFooter.Length - matchIndex).ToArray());
                certificates.Add(certificate);

                // typical trailing slices here:
                // "\n"
                // "\r\n"
                // "\n-----BEGIN CERTIFICATE-----\n" (further certs in the chain)
                remainingSpan = remainingSpan.Slice(endIndex + PemCertificateFooter.Length);
                matchIndex = remainingSpan.IndexOf(PemCertificateHeader);
            }

            return certificates;
        }

        /// <summary>
        /// Tries PEM first; if no PEM block is present the whole buffer is loaded as one
        /// certificate, which throws when the bytes are not a valid certificate.
        /// </summary>
        public static ICollection<X509Certificate2> ParseCertificates(byte[] certificateBytes)
        {
            ICollection<X509Certificate2> pemCertificates = ParsePemEncodedCertificates(certificateBytes);

            if (pemCertificates.Count > 0)
            {
                return pemCertificates;
            }

            var certificate = new X509Certificate2(certificateBytes);
            var certificates = new List<X509Certificate2>();
            certificates.Add(certificate);

            return certificates;
        }
    }
}
