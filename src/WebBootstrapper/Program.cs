/*
 * Sets process-wide DLL search and networking options, then runs the installer splash form on an
 * STA thread. On Windows 7 it exits before showing any UI when Win7Helper reports missing security
 * updates, and otherwise takes its TLS choice from that helper. Other systems are pinned to TLS
 * 1.2 with Expect100Continue off. The DNS settings apply on both paths.
 */
namespace WebBootstrapper
{
    using System;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using Helpers;

    internal static class Program
    {
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool SetDefaultDllDirectories(uint directoryFlags);
        const uint LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800;
        const uint LOAD_LIBRARY_SEARCH_USER_DIRS = 0x00000400;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            if (OsHelpers.IsWin7())
            {
                if (Win7Helper.Win7SecurityUpdatesNecessary())
                {
                    return;
                }
                else
                {
                    ServicePointManager.SecurityProtocol = Win7Helper.SetBestSSLProtocol();
                }

                // Limits later DLL loads to System32 and explicitly added directories on both
                // branches, before the form can load anything.
                SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_USER_DIRS | LOAD_LIBRARY_SEARCH_SYSTEM32);
            }
            else
            {
                SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_USER_DIRS | LOAD_LIBRARY_SEARCH_SYSTEM32);
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            // Mono does not implement this setter; Windows sets it as before.
            try { ServicePointManager.EnableDnsRoundRobin = true; } catch (NotImplementedException) { }
            // The value is in milliseconds, so cached DNS entries are refreshed every ten minutes.
            ServicePointManager.DnsRefreshTimeout = 600000;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }
}
