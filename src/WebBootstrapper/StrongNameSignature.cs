using System;
using System.Security.Cryptography.X509Certificates;

namespace WebBootstrapper
{
    /// <summary>
    /// Authenticode check of a downloaded file. X509Certificate and X509Chain do it the same way on
    /// Windows and under Mono, so no wintrust call is needed.
    /// </summary>
    public static class StrongNameSignature
    {
        /// <summary>
        /// True when the file is signed, its signing certificate chains to a trusted root and the
        /// certificate's name is the publisher's, e.g. "Microsoft" for "Microsoft Corporation".
        /// </summary>
        public static bool IsTrusted(string file, string publisher)
        {
            try
            {
                var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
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
    }
}
