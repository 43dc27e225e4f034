using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebBootstrapper.Tests
{
    /// <summary>
    /// Runs the program as a user does, through ./run.sh on a stand-in Windows profile, and reads what
    /// the stand-ins recorded. test.sh provides the display, the trust store and the stand-in assemblies.
    /// </summary>
    internal static class StandIn
    {
        public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string Build = Path.Combine(Repo, "build");
        public static readonly string Served = Path.Combine(Build, "www", "windows", "webinstaller", "8");
        public static readonly string Exe = Path.Combine(Repo, "src", "WebBootstrapper", "bin", "Release", "net48", "WebBootstrapper.exe");

        public class Result
        {
            public int ExitCode;
            public string[] Log;
            public string Dir;
            /// <summary>
            /// True when any subfolder of the run folder has a name Guid.TryParse accepts; the
            /// folder is created empty and the harness only writes files into it, so such a folder
            /// comes from the program.
            /// </summary>
            public bool TempFolderLeft => Directory.GetDirectories(Dir).Any(d => Guid.TryParse(Path.GetFileName(d), out _));
        }

        /// <summary>Starts the program and answers each dialog, by its caption, with an xdotool key.</summary>
        public static Result Run(string profile, string arguments, string exe = null, string hotFixes = null, params (string caption, string key)[] answers)
        {
            var dir = NewFolder();
            // Output of run.sh and the program goes to output.txt in the run folder; profile and
            // arguments are spliced into a single-quoted bash command, so they must not contain a
            // single quote.
            var start = new ProcessStartInfo("bash", $"-c '\"{Path.Combine(Repo, "run.sh")}\" {profile} {arguments} >\"{dir}/output.txt\" 2>&1'") { UseShellExecute = false };
            start.EnvironmentVariables["WB_RUN_DIR"] = dir;
            start.EnvironmentVariables["STANDIN_LOG"] = Path.Combine(dir, "standin.log");
            if (exe != null)
                start.EnvironmentVariables["WB_EXE"] = exe;
            if (hotFixes != null)
                start.EnvironmentVariables["STANDIN_HOTFIXES"] = hotFixes;

            using (var process = Process.Start(start))
            {
                // Dialogs are answered in the order given, each once its window appears, while the
                // program keeps running; a dialog left unanswered shows up as the 90-second
                // WaitForExit failing.
                foreach (var (caption, key) in answers)
                    Answer(caption, key);
                Assert.True(process.WaitForExit(90000), "the program did not end");
                var log = Path.Combine(dir, "standin.log");
                return new Result { ExitCode = process.ExitCode, Dir = dir, Log = File.Exists(log) ? File.ReadAllLines(log) : new string[0] };
            }
        }

        /// <summary>A copy of the built program under another file name, e.g. WebBootstrapper_beta.exe.</summary>
        public static string CopyExeAs(string name)
        {
            // Only the exe name inside each file name is replaced, so e.g.
            // WebBootstrapper.exe.config becomes WebBootstrapper_beta.exe.config and still belongs
            // to the renamed exe.
            var dir = NewFolder();
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Exe)))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file).Replace("WebBootstrapper.exe", name)));
            return Path.Combine(dir, name);
        }

        /// <summary>Starts the stand-in meta proxy as run.sh does, once it listens.</summary>
        public static Process StartProxy()
        {
            var certs = Path.Combine(Build, "certs");
            var proxy = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Repo, "stubs", "metaproxy.py")}\" \"{Path.Combine(Build, "www")}\" 47443 \"{certs}/proxy.crt\" \"{certs}/proxy.key\"") { UseShellExecute = false });
            // Polls up to 100 times, 100 ms apart, about 10 seconds; after that the process is
            // returned even if it never listened, leaving the caller's assertions to fail.
            for (var tries = 0; tries < 100; tries++)
            {
                try
                {
                    // A connection that succeeds proves the proxy listens; it is closed at once.
                    new TcpClient("127.0.0.1", 47443).Close();
                    return proxy;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return proxy;
        }

        public static string NewFolder()
        {
            var dir = Path.Combine(Build, "runs", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void Exec(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static void Answer(string caption, string key)
        {
            // Up to 120 searches 500 ms apart, about a minute, before the test fails.
            for (var tries = 0; tries < 120; tries++)
            {
                // xdotool treats the name as a regular expression; anchoring it with ^ and $ means
                // a caption does not also match a longer title that begins with it, such as the
                // same caption followed by "aborted".
                var search = Process.Start(new ProcessStartInfo("xdotool", $"search --name \"^{caption}$\"") { UseShellExecute = false, RedirectStandardOutput = true });
                var window = search.StandardOutput.ReadToEnd().Split('\n')[0].Trim();
                search.WaitForExit();
                if (window.Length > 0)
                {
                    // The pause gives the window time to finish appearing and accept keys before
                    // one is sent.
                    Thread.Sleep(1000);
                    Exec("xdotool", $"key --window {window} {key}");
                    return;
                }
                Thread.Sleep(500);
            }
            Assert.Fail($"no dialog \"{caption}\"");
        }

        private static string FindRepo(string dir)
        {
            // Path.GetDirectoryName returns null above the root, so a tree without run.sh ends in
            // an exception from Path.Combine rather than a loop.
            while (!File.Exists(Path.Combine(dir, "run.sh")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
