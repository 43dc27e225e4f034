using System;
using Xunit;

namespace WebBootstrapper.Tests
{
    public class StartTests
    {
        [Fact]
        public void UnsupportedWindowsEndsWithMinusOneAndOkOpensTheCompatibleSystemsLink()
        {
            var cancelled = StandIn.Run("win8", "", answers: ("ZentaVik 8 installation", "Escape"));
            // The program's -1 reads as 255 here, since a process exit status keeps only its low 8
            // bits.
            Assert.Equal(255, cancelled.ExitCode);
            Assert.Empty(cancelled.Log);

            var ok = StandIn.Run("win8", "", answers: ("ZentaVik 8 installation", "Return"));
            Assert.Equal(255, ok.ExitCode);
            Assert.Equal(new[] { "browser https://rest.installer.example/links/compatible_operatingsystems?redirect=1" }, ok.Log);
        }

        [Fact]
        public void Windows7WithMissingUpdatesOpensTheirLinksAndEndsBeforeTheWindow()
        {
            // KB4490628 and KB3140245 count as installed, so the expected log holds only the other
            // two updates, KB4474419 and KB4457144.
            var run = StandIn.Run("win7", "", hotFixes: "KB4490628 KB3140245", answers: ("Windows Updates missing", "Return"));

            Assert.Equal(0, run.ExitCode);
            // Only the missing two, for x64 (in the order the browsers logged), and no installer: the
            // form never started.
            Array.Sort(run.Log);
            Assert.Equal(new[]
            {
                "browser http://catalog.s.download.windowsupdate.com/c/msdownload/update/software/secu/2019/09/windows6.1-kb4474419-v3-x64_b5614c6cea5cb4e198717789633dca16308ef79c.msu",
                "browser https://catalog.s.download.windowsupdate.com/d/msdownload/update/software/secu/2018/09/windows6.1-kb4457144-x64_5ca467d42deadc2b2f4010c4a26b4a6903790dd5.msu",
            }, run.Log);
        }
    }
}
