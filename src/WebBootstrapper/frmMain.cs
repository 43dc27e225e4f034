/*
 * Shows a borderless splash form while a background thread installs .NET Framework 4.8 if needed,
 * then downloads and launches the product web installer. The constructor captures the UI
 * SynchronizationContext and starts InstallerThread. That thread does all network, registry and
 * process work and posts status text, message boxes and Environment.Exit calls back to the UI
 * thread. Each download goes into its own new directory under Program Files and is kept only with
 * an accepted signature. That directory is deleted once the launched process exits. Failed
 * downloads fall back once to a proxy from MetaProxies, which then stays in use.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

using System;
using System.Diagnostics;
using System.ComponentModel;

namespace WebBootstrapper
{
    public class frmMain : Form
    {
        private const string appName = "ZentaVik 8";
        /// <summary>
        /// The relative paths below are appended either to this host or to a proxy address plus
        /// MetaDownloadPrefix; see DownloadFile.
        /// </summary>
        private const string DownloadHost = "https://download.installer.example/";
        private const string MetaDownloadPrefix = "/download/";
        private const string NetInstaller = "windows/webinstaller/8/ndp48-web.exe";
        private const string WebInstaller_Live = "windows/webinstaller/8/WebInstaller.exe";
        private const string WebInstaller_Beta = "windows/webinstaller/8/WebInstaller_beta.exe";
        private const string WebInstaller_Dev = "windows/webinstaller/8/WebInstaller_dev.exe";
        private const string MinimumNetFrameworkVersion = "4.8";
        /// <summary>
        /// Captured on the constructing thread so the worker thread can marshal UI changes back
        /// through Post.
        /// </summary>
        private readonly SynchronizationContext _synchronizationContext;
        private readonly SimpleMetaProxy.MetaProxies _metaProxyTester;
        /// <summary>
        /// Empty until a direct download fails and a proxy answers; once set, every later download
        /// goes through it.
        /// </summary>
        private string MetaProxyIp;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.PictureBox pbLogoZentaVik;
        private System.Windows.Forms.Label lblStatus;

        /// <summary>
        /// Builds the form, then either starts the installer thread or, when the OS cannot run .NET
        /// 4.8, offers a link to the compatibility page and exits with -1 before the form is shown.
        /// </summary>
        public frmMain()
        {
            InitializeComponent();
            Text = appName;
            pbLogoZentaVik.Visible = true;

            // Set colors
            this.BackColor = System.Drawing.Color.FromArgb(255, 036, 37, 52);
            lblStatus.BackColor = System.Drawing.Color.FromArgb(255, 036, 37, 52);

            _synchronizationContext = SynchronizationContext.Current;
            if (Helpers.OsHelpers.IsNET48Ready())
            {
                _metaProxyTester = new SimpleMetaProxy.MetaProxies();
                var myThread = new Thread(InstallerThread);
                myThread.Start();
            }
            else
            {
                TopMost = false;
                if (MessageBox.Show("Your operating system is no longer supported. To check a list of compatible systems click the OK button", "ZentaVik 8 installation", MessageBoxButtons.OKCancel, MessageBoxIcon.Error) == DialogResult.OK)
                {
                    Process.Start("https://rest.installer.example/links/compatible_operatingsystems?redirect=1");
                }

                Environment.Exit(-1);
            }
        }



        private static string AppExe
        {
            get
            {
                var appFullPath = Assembly.GetEntryAssembly().CodeBase;
                if (appFullPath.ToLower().StartsWith("file:"))
                {
                    appFullPath = appFullPath.Substring("file://".Length + 1, appFullPath.Length - "file://".Length - 1);
                }

                appFullPath = appFullPath.Replace("/", Path.DirectorySeparatorChar.ToString());

                if (Path.DirectorySeparatorChar.ToString().Equals("/") && !appFullPath.StartsWith("/"))
                {
                    appFullPath = "/" + appFullPath;
                }

                return appFullPath;
            }
        }

        /// <summary>
        /// Runs on the worker thread in two stages: install .NET 4.8 when the registry lacks it,
        /// then download the web installer, start it and wait for it. The outcomes shown end the
        /// process: a reboot prompt, exit code 0 after the installer finishes, or the error box
        /// with -1.
        /// </summary>
        private void InstallerThread()
        {
            var hadError = false;

            if (!IsNet48Installed())
            {
                var destinationFile = GetTempFileNameWithExtension(".exe");
                _synchronizationContext.Post(o =>
                {
                    lblStatus.Text = @"Downloading .NET 4.8 Framework ...";
                }, null);

                if (DownloadFile(NetInstaller, destinationFile))
                {
                    // This check is stricter than DownloadFile, which also accepts the two product
                    // signers; the framework installer must be signed by Microsoft.
                    if (StrongNameSignature.IsTrusted(destinationFile, "Microsoft"))
                    {
                        var procStart = new ProcessStartInfo
                        {
                            FileName = destinationFile,
                            Verb = @"runas"
                        };

                        // Windows 7 runs framework setup with its UI, while other systems pass /q
                        // for a quiet install. /norestart leaves any reboot to the prompt below.
                        procStart.Arguments = Helpers.OsHelpers.IsWin7() ? "/norestart" : "/q /norestart";
                        _synchronizationContext.Post(o =>
                        {
                            lblStatus.Text = @"Installing .NET 4.8 Framework ...";
                        }, null);

                        var proc = StartElevated(procStart);
                        if (proc != null)
                        {
                            // Blocks until setup ends; its folder is deleted before the exit code
                            // is inspected.
                            proc.WaitForExit();
                            DeleteTempFolder(destinationFile);

                            // The code treats these two setup exit codes as reboot needed: it
                            // registers itself to run at next logon, asks whether to reboot, and
                            // exits. Any other exit code falls through to the registry re-check
                            // below.
                            if ((proc.ExitCode == 1641) || (proc.ExitCode == 3010))
                            {
                                _synchronizationContext.Post(o =>
                                {
                                    TopMost = false;

                                    RegisterAsRunOnce("\"" + AppExe + "\"");
                                    if (MessageBox.Show(@"In order to continue installation, ZentaVik needs to reboot your system!" + Environment.NewLine + @"Installation will continue once your system has been rebooted." + Environment.NewLine + Environment.NewLine + @"Do you want to reboot your system now?", @"Reboot required", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                    {
                                        Process.Start("shutdown", "/r /t 0");
                                    }

                                    Environment.Exit(-1);
                                }, null);
                                // Returns right after posting; the callback on the UI thread
                                // handles the reboot choice and ends the process.
                                return;
                            }
                        }
                        else
                        {
                            hadError = true;
                        }
                    }
                    else
                    {
                        hadError = true;
                    }
                }
                else
                {
                    hadError = true;
                }
            }

            // The registry is read again rather than trusting hadError. If the runtime still
            // reports below 4.8, this block is skipped and the error is shown.
            if (IsNet48Installed())
            {
                var destinationFile = GetTempFileNameWithExtension(".exe");
                _synchronizationContext.Post(o =>
                {
                    lblStatus.Text = @"Downloading ZentaVik 8 installer ...";
                }, null);
                var installerUriString = WebInstaller_Live;
                var path = AppExe;

                // The installer is chosen from the bootstrapper's own file path; _dev is tested
                // last, so a path containing both markers gets the dev installer.
                if (path.Contains("_beta"))
                {
                    installerUriString = WebInstaller_Beta;
                }

                if (path.Contains("_dev"))
                {
                    installerUriString = WebInstaller_Dev;
                }

                if (DownloadFile(installerUriString, destinationFile))
                {
                    if (StrongNameSignature.IsTrusted(destinationFile, @"ZentaVik") ||
                        StrongNameSignature.IsTrusted(destinationFile, @"BriveMex"))
                    {
                        // We need to forward the parameters which lead this process - else we might get restarted too often.
                        var args = Environment.GetCommandLineArgs();
                        // For example, arguments "/a /b" after the program name give "/a /b"; an
                        // argument with spaces is quoted again.
                        var commandArguments = string.Empty;
                        if (args.Length > 1)
                        {
                            for (int i = 1; i < args.Length; i++)
                            {
                                // The Trim only changes anything after the first argument, where
                                // it removes the leading space; later spaces remain as separators.
                                commandArguments += " " + (args[i].Contains(" ") ? "\"" + args[i] + "\"" : args[i]);
                                commandArguments = commandArguments.Trim();
                            }
                        }

                        // The installer's first argument is this bootstrapper's quoted path,
                        // followed by the forwarded arguments; the outer Trim drops the trailing
                        // space when none were passed.
                        var proc = StartElevated(new ProcessStartInfo
                        {
                            FileName = destinationFile,
                            Verb = @"runas",
                            Arguments = ("\"" + AppExe + "\" " + commandArguments).Trim()
                        });

                        if (proc != null)
                        {
                            proc.WaitForExit();
                            DeleteTempFolder(destinationFile);
                            // Exits with 0 whatever the installer's own exit code was.
                            Environment.Exit(0);
                        }
                        else
                        {
                            hadError = true;
                        }
                    }
                    else
                    {
                        hadError = true;
                    }
                }
                else
                {
                    hadError = true;
                }
            }
            else
            {
                hadError = true;
            }

            // Posted so the dialog and the exit happen on the UI thread; the worker returns right
            // after posting.
            if (hadError)
            {
                _synchronizationContext.Post(o =>
                {
                    TopMost = false;
                    MessageBox.Show(@"ZentaVik 8 could not download needed files! Please check your internet connection and retry.", @"ZentaVik 8 installation aborted", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Environment.Exit(-1);
                }, null);
            }
        }

        /// <summary>
        /// Starts an installer with its "runas" verb; null when it did not start, e.g. when the
        /// elevation prompt was declined.
        /// </summary>
        private static Process StartElevated(ProcessStartInfo startInfo)
        {
            // Only Win32Exception is turned into null; any other exception from Process.Start
            // propagates to the caller.
            try
            {
                return Process.Start(startInfo);
            }
            catch (Win32Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Recursively removes the whole directory holding the download;
        /// GetTempFileNameWithExtension gives each download a directory of its own.
        /// </summary>
        private void DeleteTempFolder(string downloadFile)
        {
            Directory.Delete(new FileInfo(downloadFile).DirectoryName, true);
        }

        /// <summary>
        /// Returns true only when the file exists and carries one of three accepted signatures. A
        /// missing file, a bad signature and any download exception all reach the catch, the only
        /// place a proxy is chosen.
        /// </summary>
        private bool DownloadFile(string sourceUri, string destinationFile)
        {
            try
            {
                // Clears a leftover from an earlier attempt, so the existence check below reflects
                // this download only.
                if (File.Exists(destinationFile))
                {
                    File.Delete(destinationFile);
                }

                // Check if we have a working meta proxy
                string realSourceUri = !string.IsNullOrEmpty(MetaProxyIp) ? "https://" + MetaProxyIp + MetaDownloadPrefix + sourceUri : DownloadHost + sourceUri;

                using (var webClient = new WebClient())
                {
                    webClient.DownloadFile(realSourceUri, destinationFile);
                }

                bool result = File.Exists(destinationFile);
                if (!File.Exists(destinationFile) ||
                    (!StrongNameSignature.IsTrusted(destinationFile, @"ZentaVik") &&
                     !StrongNameSignature.IsTrusted(destinationFile, @"BriveMex") &&
                     !StrongNameSignature.IsTrusted(destinationFile, @"Microsoft")))
                {
                    throw new Exception("Invalid file signature!");
                }

                return result;
            }
            catch (Exception)
            {
                // Retry once through a running meta proxy
                if (string.IsNullOrEmpty(MetaProxyIp))
                {
                    // This blocks the worker thread until a proxy, or none when no proxy answers,
                    // is returned. Once MetaProxyIp is set, a later failure skips this branch and
                    // returns false, so there are at most two attempts per download.
                    MetaProxyIp = _metaProxyTester.GetARunningProxy().Result;
                    if (!string.IsNullOrEmpty(MetaProxyIp))
                        return DownloadFile(sourceUri, destinationFile);
                }
            }

            // Reached when the catch finds a proxy already in use, or when no proxy answered.
            return false;
        }

        /// <summary>
        /// Creates a new GUID-named directory under Program Files and returns a GUID file name
        /// inside it; ".exe" gives &lt;ProgramFiles&gt;\&lt;guid&gt;\&lt;guid&gt;.exe. The
        /// directory is secured before the path is returned.
        /// </summary>
        private string GetTempFileNameWithExtension(string extension)
        {
            var tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempPath);

            // Lock down installer directory ASAP - so it can't be spoofed during transfer.
            Helpers.DirectoryHelpers.SecureDirectoryAccess(tempPath);
            Helpers.DirectoryHelpers.EmptyDirectory(tempPath);

            return Path.Combine(tempPath, Guid.NewGuid().ToString()) + extension;
        }

        /// <summary>
        /// Opens the framework's NDP v4 full key read-only. Both values default to -1 when absent,
        /// so a missing Servicing value fails the check; the code treats Release 528040 or higher
        /// as 4.8.
        /// </summary>
        private bool IsNet48Installed()
        {
            using (var ndpKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\full", false))
            {
                if (ndpKey != null)
                {
                    var servicingValue = (int)ndpKey.GetValue("Servicing", -1);
                    var releaseValue = (int)ndpKey.GetValue("Release", -1);

                    return ((servicingValue >= 0) && (releaseValue >= 528040));
                }
            }

            return false;
        }

        /// <summary>
        /// Writes under the current user's RunOnce key, which Windows runs once at that user's next
        /// logon. When the key is null nothing is registered, and the reboot prompt still follows.
        /// </summary>
        private void RegisterAsRunOnce(string commandLine)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce"))
            {
                if (key == null)
                {
                    return;
                }

                key.SetValue(@"ZentaVik 8Setup", commandLine);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a 400x140 borderless, centered form that is not shown in the taskbar,
        /// with the logo filling it and the status label docked at the bottom.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.pbLogoZentaVik = new System.Windows.Forms.PictureBox();
            this.lblStatus = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbLogoZentaVik)).BeginInit();
            this.SuspendLayout();
            // 
            // pbLogoZentaVik
            // 
            this.pbLogoZentaVik.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pbLogoZentaVik.BackgroundImage")));
            this.pbLogoZentaVik.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.pbLogoZentaVik.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pbLogoZentaVik.Location = new System.Drawing.Point(0, 0);
            this.pbLogoZentaVik.Margin = new System.Windows.Forms.Padding(0);
            this.pbLogoZentaVik.Name = "pbLogoZentaVik";
            this.pbLogoZentaVik.Size = new System.Drawing.Size(400, 140);
            this.pbLogoZentaVik.TabIndex = 0;
            this.pbLogoZentaVik.TabStop = false;
            // 
            // lblStatus
            // 
            this.lblStatus.BackColor = System.Drawing.SystemColors.WindowText;
            this.lblStatus.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.875F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblStatus.ForeColor = System.Drawing.Color.White;
            this.lblStatus.Location = new System.Drawing.Point(0, 119);
            this.lblStatus.Margin = new System.Windows.Forms.Padding(7, 0, 7, 0);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(400, 21);
            this.lblStatus.TabIndex = 1;
            this.lblStatus.Text = "Preparing installation ...";
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(400, 140);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.pbLogoZentaVik);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.Name = "frmMain";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ZentaVik";
            ((System.ComponentModel.ISupportInitialize)(this.pbLogoZentaVik)).EndInit();
            this.ResumeLayout(false);
        }
    }

}
