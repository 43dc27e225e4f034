using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace WebBootstrapper.Tests
{
    /// <summary>Downloads go to the unreachable download host first, then through the stand-in meta proxy.</summary>
    public class InstallTests
    {
        [Theory]
        [InlineData("WebBootstrapper.exe", "WebInstaller")]
        [InlineData("WebBootstrapper_beta.exe", "WebInstaller_beta")]
        [InlineData("WebBootstrapper_dev.exe", "WebInstaller_dev")]
        public void ProductInstallerGetsTheBootstrapperPathAndItsArguments(string exeName, string installer)
        {
            // Copying the whole release folder keeps the renamed exe beside its dependencies, so
            // only the file name differs between the three cases.
            var exe = StandIn.CopyExeAs(exeName);

            var run = StandIn.Run("win10", "/a /b", exe);

            Assert.Equal(0, run.ExitCode);
            // The installer gets the bootstrapper's own path, then the user's arguments unchanged,
            // e.g. WebInstaller_beta <copy folder>/WebBootstrapper_beta.exe /a /b.
            Assert.Equal(new[] { $"{installer} {exe} /a /b" }, run.Log);
            Assert.False(run.TempFolderLeft);
        }

        [Theory]
        [InlineData("win10-nonet", "ndp48-web /q /norestart")]
        [InlineData("win7-nonet", "ndp48-web /norestart")]
        public void MissingNet48IsInstalledThenTheProductInstallerRuns(string profile, string netInstaller)
        {
            var run = StandIn.Run(profile, "");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(new[] { netInstaller, $"WebInstaller {StandIn.Exe}" }, run.Log);
            Assert.False(run.TempFolderLeft);
        }

        [Fact]
        public void FailedNet48InstallOrNoRunningProxyEndsWithTheDownloadError()
        {
            // This is set in the test process before Run touches
            // ProcessStartInfo.EnvironmentVariables, which starts as a copy of this process's
            // variables, so the child inherits it; finally clears it so later runs install .NET
            // normally.
            Environment.SetEnvironmentVariable("STANDIN_NDP48_EXIT", "1");
            try
            {
                var failed = StandIn.Run("win10-nonet", "", answers: ("ZentaVik 8 installation aborted", "Return"));
                Assert.Equal(255, failed.ExitCode);
                Assert.Equal(new[] { "ndp48-web /q /norestart" }, failed.Log);
            }
            finally
            {
                Environment.SetEnvironmentVariable("STANDIN_NDP48_EXIT", null);
            }

            // A proxy port that never answers: its ping times out.
            var silent = new TcpListener(IPAddress.Loopback, 47443);
            // Holding the port also keeps run.sh from starting its own proxy, so the program finds
            // no running proxy and ends with the download error.
            silent.Start();
            try
            {
                var run = StandIn.Run("win10", "", answers: ("ZentaVik 8 installation aborted", "Return"));
                Assert.Equal(255, run.ExitCode);
                Assert.Empty(run.Log);
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void UnsignedInstallerIsNotRunAndEndsWithTheDownloadError()
        {
            var served = Path.Combine(StandIn.Served, "WebInstaller.exe");
            var signed = Path.Combine(StandIn.NewFolder(), "WebInstaller.exe");
            File.Copy(served, signed);
            // The signed file is saved to a new folder first and put back in finally, since later
            // tests read the same served file.
            File.Copy(Path.Combine(StandIn.Build, "unsigned", "WebInstaller.exe"), served, true);
            try
            {
                var run = StandIn.Run("win10", "", answers: ("ZentaVik 8 installation aborted", "Return"));

                Assert.Equal(255, run.ExitCode);
                Assert.Empty(run.Log);
            }
            finally
            {
                File.Copy(signed, served, true);
            }
        }
    }
}
