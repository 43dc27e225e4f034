using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using WebBootstrapper.DistanceCalculator;
using WebBootstrapper.SimpleMetaProxy;
using Xunit;

namespace WebBootstrapper.Tests
{
    public class MetaProxyTests
    {
        [Fact]
        public async Task GetARunningProxyAnswersWithAProxyThatSaysPongOrWithNone()
        {
            var proxies = new MetaProxies();
            // Before any proxy is started, a new MetaProxies answers with the empty string, not
            // null.
            Assert.Equal("", await proxies.GetARunningProxy());

            // Nothing listens on port 1, so its test fails first.
            proxies.AvailableProxies["DE"] = new[] { "127.0.0.1:1", "127.0.0.1:47443" };
            var proxy = StandIn.StartProxy();
            try
            {
                // The second entry being returned shows the list is walked past a failed address
                // instead of stopping at the first.
                Assert.Equal("127.0.0.1:47443", await proxies.GetARunningProxy());
            }
            finally
            {
                // run.sh starts its own proxy only when the port is free
                proxy.Kill();
                // Waiting for exit makes sure port 47443 is free again before the next test
                // starts.
                proxy.WaitForExit();
            }
        }

        [Fact]
        public void CountriesAreOrderedByDistanceAndUnknownOnesLast()
        {
            Assert.True(DistanceCalculatorLight.GetDistanceTo("FR", "DE") < DistanceCalculatorLight.GetDistanceTo("US", "DE"));
            // Codes are matched regardless of case, and an unknown code gives double.MaxValue, so
            // it sorts after every known country.
            Assert.InRange(DistanceCalculatorLight.GetDistanceTo("fr", "de"), 500000, 1000000);
            Assert.Equal(double.MaxValue, DistanceCalculatorLight.GetDistanceTo("QQ", "DE"));
        }

        [Fact]
        public void IpOnlyCallbackTrustsTheEmbeddedCaOnNameMismatchWithChainErrors()
        {
            MetaProxies.InitiateSslTrust();
            // ipOnly is the error pair the callback must accept for the embedded proxy certificate
            // on a bare IP URI; each later Check changes one input (the certificate, the error set
            // or the host) and must be refused.
            const SslPolicyErrors ipOnly = SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors;

            Assert.True(Check(Path.Combine(StandIn.Build, "certs", "proxy.crt"), ipOnly));
            Assert.False(Check(Path.Combine(StandIn.Build, "certs", "Contoso.crt"), ipOnly));
            Assert.False(Check(Path.Combine(StandIn.Build, "certs", "proxy.crt"), SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.False(Check(Path.Combine(StandIn.Build, "certs", "proxy.crt"), ipOnly, "https://download.installer.example/"));
        }

        private static bool Check(string certificateFile, SslPolicyErrors errors, string uri = "https://127.0.0.1:47443/")
        {
            // NoCheck keeps chain building from trying to fetch revocation lists for the test
            // certificates.
            var certificate = new X509Certificate2(certificateFile);
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.Build(certificate);
            return MetaProxies.ServerCertificateValidationCallbackForIpOnly(WebRequest.Create(uri), certificate, chain, errors);
        }
    }
}
