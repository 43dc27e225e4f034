/*
 * Checks StrongNameSignature.IsTrusted against files that each fail one condition: a publisher
 * name that does not match, no signature, a signature from an untrusted certificate carrying the
 * right name, and a signed file with one bit changed.
 */
using System.IO;
using Xunit;

namespace WebBootstrapper.Tests
{
    public class StrongNameSignatureTests
    {
        [Fact]
        public void OnlyTheNamedPublisherOnATrustedChainIsTrusted()
        {
            var zentaVik = Path.Combine(StandIn.Served, "WebInstaller.exe");
            var unsigned = Path.Combine(StandIn.Build, "unsigned", "WebInstaller.exe");
            var untrusted = Path.Combine(StandIn.NewFolder(), "untrusted.exe");
            var certs = Path.Combine(StandIn.Build, "certs");
            StandIn.Exec("osslsigncode", $"sign -certs {certs}/untrusted-ZentaVik.crt -key {certs}/untrusted-ZentaVik.key -in {unsigned} -out {untrusted}");
            var changed = Path.Combine(StandIn.NewFolder(), "changed.exe");
            var bytes = File.ReadAllBytes(zentaVik);
            // Flipping one bit inside the signed file changes its content after signing, so the
            // signature no longer matches it.
            bytes[0x300] ^= 1;
            File.WriteAllBytes(changed, bytes);

            Assert.True(StrongNameSignature.IsTrusted(zentaVik, "ZentaVik"));
            Assert.True(StrongNameSignature.IsTrusted(Path.Combine(StandIn.Served, "ndp48-web.exe"), "Microsoft"));
            Assert.False(StrongNameSignature.IsTrusted(zentaVik, "BriveMex"));
            Assert.False(StrongNameSignature.IsTrusted(unsigned, "ZentaVik"));
            Assert.False(StrongNameSignature.IsTrusted(untrusted, "ZentaVik"));
            Assert.False(StrongNameSignature.IsTrusted(changed, "ZentaVik"));
        }
    }
}
