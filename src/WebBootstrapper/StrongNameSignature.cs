using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace WebBootstrapper
{
    /// <summary>
    /// Authenticode check of a downloaded file. SignedCms and X509Chain do it the same way on Windows
    /// and under Mono, so no wintrust call is needed.
    /// </summary>
    public static class StrongNameSignature
    {
        /// <summary>
        /// True when the file's bytes match its signature, its signing certificate chains to a trusted
        /// root and the certificate's name is the publisher's, e.g. "Microsoft" for "Microsoft Corporation".
        /// </summary>
        public static bool IsTrusted(string file, string publisher)
        {
            try
            {
                var signer = VerifiedSigner(file);
                if (signer == null)
                {
                    return false;
                }

                var name = signer.GetNameInfo(X509NameType.SimpleName, false);
                if (name != publisher && !name.StartsWith(publisher + " ", StringComparison.Ordinal))
                {
                    return false;
                }

                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    return chain.Build(signer);
                }
            }
            catch (Exception)
            {
                // An unsigned or unreadable file is not trusted.
                return false;
            }
        }

        /// <summary>
        /// Checks the PKCS#7 signature in the PE certificate table and compares the Authenticode hash of
        /// the file with the digest that ends the signed SpcIndirectDataContent; the signer's certificate
        /// when they match, else null.
        /// </summary>
        private static X509Certificate2 VerifiedSigner(string file)
        {
            var data = File.ReadAllBytes(file);
            var optionalHeader = BitConverter.ToInt32(data, 0x3c) + 24;
            var checkSum = optionalHeader + 64;
            var certificateEntry = optionalHeader + (BitConverter.ToUInt16(data, optionalHeader) == 0x20b ? 144 : 128);
            var certificateTable = BitConverter.ToInt32(data, certificateEntry);
            var certificateLength = BitConverter.ToInt32(data, certificateTable);

            // WIN_CERTIFICATE: dwLength, wRevision, wCertificateType, then the SignedData.
            var signedCms = new SignedCms();
            signedCms.Decode(data.Skip(certificateTable + 8).Take(certificateLength - 8).ToArray());
            signedCms.CheckSignature(true);

            using (var hash = HashAlgorithm.Create(signedCms.SignerInfos[0].DigestAlgorithm.FriendlyName))
            {
                hash.TransformBlock(data, 0, checkSum, null, 0);
                hash.TransformBlock(data, checkSum + 4, certificateEntry - checkSum - 4, null, 0);
                hash.TransformFinalBlock(data, certificateEntry + 8, certificateTable - certificateEntry - 8);
                var content = signedCms.ContentInfo.Content;
                return content.Skip(content.Length - hash.Hash.Length).SequenceEqual(hash.Hash)
                    ? signedCms.SignerInfos[0].Certificate
                    : null;
            }
        }
    }
}
