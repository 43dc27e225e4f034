/*
 * Picks a reachable proxy server from an embedded list keyed by country code. The constructor
 * loads that list. GetARunningProxy first installs a process-wide certificate callback that trusts
 * an embedded CA for IP-addressed HTTPS. It then orders countries by distance from the local
 * region and races a ping to every address. The first address that answers within the timeout with
 * text containing "pong" completes the returned task; if all fail, the task completes with an
 * empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WebBootstrapper.SimpleMetaProxy
{
    public class MetaProxies
    {
        public MetaProxies()
        {
            try
            {
                using (var metaServersStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(@"WebBootstrapper.MetaData.metaServers.json"))
                {
                    AvailableProxies = DeserializeMetaServerStream(metaServersStream);
                }
            }
            catch (Exception)
            {
                // A missing or malformed resource leaves AvailableProxies null, which
                // GetARunningProxy treats as having no proxies.
                AvailableProxies = null;
            }
        }

        /// <summary>
        /// Maps each country code to the addresses in that country.
        /// </summary>
        public Dictionary<string, string[]> AvailableProxies { get; }

        public Task<string> GetARunningProxy()
        {
            // Must run before any test request so that IP-addressed servers signed by the embedded
            // CA pass validation.
            InitiateSslTrust();

            var serverToUseCompletionSrc = new TaskCompletionSource<string>();

            if (AvailableProxies == null || !AvailableProxies.Any())
            {
                serverToUseCompletionSrc.SetResult(string.Empty);
                return serverToUseCompletionSrc.Task;
            }

            // prepare ip lookup sorted by countries by distance from here
            var proxiesOrderedByDistance = new Dictionary<double, string[]>();
            foreach (var metaPair in AvailableProxies)
            {
                var countryCode = metaPair.Key;
                var ipsInThisCountry = metaPair.Value;
                var distanceFromHere = DistanceCalculator.DistanceCalculatorLight.GetDistanceTo(countryCode);

                // Countries at an equal distance keep only the first list. This includes all
                // countries missing from the coordinate table, since they share double.MaxValue.
                if (!proxiesOrderedByDistance.ContainsKey(distanceFromHere))
                    proxiesOrderedByDistance.Add(distanceFromHere, ipsInThisCountry);
            }

            // Counts only the addresses kept above; for example, lists of 2, 3 and 1 addresses
            // give 6, and the sixth failed test completes the task with an empty string.
            var untestedProxies = proxiesOrderedByDistance.Sum(pair => pair.Value.Length);
            foreach (var pairToTest in proxiesOrderedByDistance.OrderBy(obj => obj.Key))
            {
                // Tests start asynchronously, so each country's loop returns quickly and nearer
                // countries merely start first; any passing address can win.
                Parallel.ForEach(pairToTest.Value, (ip) =>
                {
                    // Once a winner is set, addresses not yet reached start no further tests.
                    if (serverToUseCompletionSrc.Task.IsCompleted) return;

                    TestConnection(ip, 1000).ContinueWith(o =>
                    {
                        // first one to pass its test wins the race (Warning: we do not know the exact country of the TaskCompletionSource)
                        if (o.Result)
                            serverToUseCompletionSrc.TrySetResult(ip);
                        // no proxy passed: answer with no proxy
                        else if (Interlocked.Decrement(ref untestedProxies) == 0)
                            serverToUseCompletionSrc.TrySetResult(string.Empty);
                    }, TaskContinuationOptions.None);
                } 
            );
            }

            return serverToUseCompletionSrc.Task;
        }

        /// <summary>
        /// Runs the check on a worker task so the caller is never blocked. The result is true only
        /// when the ping completes within timeout milliseconds and its body contains "pong",
        /// ignoring case.
        /// </summary>
        private Task<bool> TestConnection(string ipToTest, int timeout = 1*1000)
        {
            var taskResult = new TaskCompletionSource<bool>();

            Task.Factory.StartNew(() =>
            {
                try
                {
                    using (var timeoutTask = TimeoutTask(timeout))
                    {
                        var downloadStringTask = DownloadStringAsync($"https://{ipToTest}/cg/status/ping");
                        // Whichever of the download and the timer finishes first decides the
                        // result; a download still running is left to finish on its own.
                        Task.WaitAny(downloadStringTask, timeoutTask);

                        // download task finished
                        if (downloadStringTask.IsCompleted)
                            taskResult.TrySetResult(!string.IsNullOrEmpty(downloadStringTask.Result) && downloadStringTask.Result.IndexOf("pong", StringComparison.InvariantCultureIgnoreCase) > -1);
                        // timeout has won
                        else
                            taskResult.TrySetResult(false);
                    }
                }
                catch (Exception)
                {
                }
            });

            return taskResult.Task;
        }

        /// <summary>
        /// Returns a task that completes after the given milliseconds, driven by a one-shot timer
        /// whose period is Timeout.Infinite.
        /// </summary>
        private static Task TimeoutTask(int milliseconds)
        {
            var tcs = new TaskCompletionSource<object>();
            var timer = new Timer(delegate { tcs.TrySetResult(null); });
            timer.Change(milliseconds, Timeout.Infinite);
            // the waiting task keeps the timer alive until it fires
            tcs.Task.ContinueWith(o => timer.Dispose());
            return tcs.Task;
        }

        /// <summary>
        /// Never faults: any download error, including certificate rejection, completes the task
        /// with an empty string, which the ping check treats as failure.
        /// </summary>
        private Task<string> DownloadStringAsync(string uri)
        {
            var taskResult = new TaskCompletionSource<string>();

            Task.Factory.StartNew(() =>
            {
                try
                {
                    using (var webClient = new WebClient())
                    {
                        var result = webClient.DownloadString(uri);

                        taskResult.TrySetResult(result);
                    }
                }
                catch
                {
                    taskResult.TrySetResult(string.Empty);
                }
            }).ContinueWith(o =>
            {
                if (o.Exception != null)
                    taskResult.TrySetResult(string.Empty);
            }, TaskContinuationOptions.OnlyOnFaulted);
            
            return taskResult.Task;
        }
        
        /// <summary>
        /// Set by InitiateSslTrust from the embedded certificate; stays null if the resource is
        /// absent.
        /// </summary>
        private static X509Certificate2 _zentaVikCaCert;
        
        /// <summary>
        /// Accepts certificates without errors. Otherwise, only the exact combination of name
        /// mismatch and chain errors is reconsidered, and only for requests to an IPv4 or IPv6
        /// address. Either error alone, or any other flag, returns false.
        /// </summary>
        public static bool ServerCertificateValidationCallbackForIpOnly(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            switch (sslPolicyErrors)
            {
                case SslPolicyErrors.None: return true;

                case SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors:
                    // only a request to an IP address (a meta proxy) may pass without its name
                    var request = sender as HttpWebRequest;
                    if (request == null || (request.Address.HostNameType != UriHostNameType.IPv4 && request.Address.HostNameType != UriHostNameType.IPv6))
                        break;

                    // Each element of the presented chain is rebuilt with the embedded CA as an
                    // extra store, with unknown roots allowed and no revocation check. The
                    // certificate passes if a rebuilt chain contains a certificate with the CA's
                    // thumbprint.
                    foreach (var chainElement in chain.ChainElements)
                    {
                        var privateChain = new X509Chain();
                        
                        privateChain.ChainPolicy.ExtraStore.Add(_zentaVikCaCert);

                        privateChain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
                        privateChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;

                        if (privateChain.Build(chainElement.Certificate))
                        {
                            if (privateChain.ChainElements.Cast<X509ChainElement>().Any(x => x.Certificate.Thumbprint == _zentaVikCaCert.Thumbprint))
                                return true;
                        }
                    }

                    break;
            }
            return false;
        }

        /// <summary>
        /// Loads the embedded CA certificate and replaces the global ServicePointManager validation
        /// callback, so it applies to every later HTTPS request made through that stack in the
        /// process. If the resource is missing, nothing changes.
        /// </summary>
        public static void InitiateSslTrust()
        {
            var assembly = Assembly.GetExecutingAssembly();
            const string resName = "WebBootstrapper.SimpleMetaProxy.ZentaVikCA.crt";
            
            using (Stream stream = assembly.GetManifestResourceStream(resName))
            {
                if (stream == null) return;

                using (var reader = new BinaryReader(stream))
                {
                    // Reads the whole resource at once, with its length cast to int.
                    _zentaVikCaCert = new X509Certificate2(reader.ReadBytes((int)stream.Length));
                }
                
                try
                {
                    ServicePointManager.ServerCertificateValidationCallback = ServerCertificateValidationCallbackForIpOnly;
                }
                catch(Exception)
                {
                    // ignoring TLS not being available
                }
            }
        }

        /// <summary>
        /// Expects a JSON object mapping each country code to an array of address strings.
        /// </summary>
        private Dictionary<string, string[]> DeserializeMetaServerStream(Stream metaServersStream)
        {
            using (var metaDataStreamRdr = new StreamReader(metaServersStream))
            {
                var metaDataStr = metaDataStreamRdr.ReadToEnd();
                var jse = new JavaScriptSerializer();
                var serviceList = jse.Deserialize<Dictionary<string, string[]>>(metaDataStr);

                return serviceList;
            }
        }
    }
}
