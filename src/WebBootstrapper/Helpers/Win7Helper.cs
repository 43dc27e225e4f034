/*
 * Checks a Windows 7 machine for four required hotfixes and sets the strongest TLS protocol set
 * the runtime accepts. Win7SecurityUpdatesNecessary queries WMI for installed hotfix IDs and
 * subtracts them from a fixed list. If any remain, it shows a dialog and can open per-architecture
 * download links. SetBestSSLProtocol changes the process-wide ServicePointManager setting, so it
 * affects every later request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Resources;
using System.Windows.Forms;

namespace WebBootstrapper.Helpers

{
  /// <summary>
  /// https://support.microsoft.com/en-us/help/3197867/windows-update-for-windows-7-sha-2-support-wu-is-end-of-life-in-april
  /// </summary>
  public static class Win7Helper
  {
    /// <summary>
    /// Returns true whenever any listed hotfix is missing, whether or not the user chooses OK, so
    /// callers should stop and let the user install and retry; false means all are present.
    /// </summary>
    public static bool Win7SecurityUpdatesNecessary()
    {
      var updates = GetMissingSecurityUpdates();

      // if update missing inform user
      if (updates?.Count > 0)
      {
        // The missing updates are listed comma-separated; OK only opens the downloads, and Cancel
        // just dismisses the dialog.
        if (MessageBox.Show("Install the following Windows updates first (and reboot after each install): " + ListToString(updates) + "\n\nClick 'Ok' to start downloading.\nThen please try again."
            , "Windows Updates missing", MessageBoxButtons.OKCancel) == DialogResult.OK)
        {
          OpenSecurityUpdatesInBrowser(updates);
        }

        return true;
      }

      return false;
    }
    
    /// <summary>
    /// Tries protocol sets from widest to narrowest. Assigning ServicePointManager.SecurityProtocol
    /// throws NotSupportedException when the runtime rejects a value, and the next narrower set is
    /// then tried. The returned value is the set actually applied, and every set still includes Tls
    /// 1.0.
    /// </summary>
    public static SecurityProtocolType SetBestSSLProtocol()
    {
      // get best SSL protocol => doc: https://docs.microsoft.com/en-us/dotnet/api/system.net.securityprotocoltype?view=netframework-4.5
      // use, e.g: Tls1.2 for .NET 4.6+
      try
      {
        // Tls1.3, Tls1.2, Tls1.1 and Tls1.0
        var tls13 = SecurityProtocolType.Tls13 | SecurityProtocolTypeExtensions.Tls12 | SecurityProtocolTypeExtensions.Tls11 | SecurityProtocolType.Tls;
        ServicePointManager.SecurityProtocol = tls13;
        return tls13;
      }
      catch (NotSupportedException)
      {
        try
        {
          // Tls1.2, Tls1.1 and Tls1.0
          var tls12 = SecurityProtocolTypeExtensions.Tls12 | SecurityProtocolTypeExtensions.Tls11 | SecurityProtocolType.Tls;
          ServicePointManager.SecurityProtocol = tls12;
          return tls12;
        }
        catch (NotSupportedException)
        {
          try
          {
            // Tls1.1 and Tls1.0
            var tls11 = SecurityProtocolTypeExtensions.Tls11 | SecurityProtocolType.Tls;
            ServicePointManager.SecurityProtocol = tls11;
            return tls11;
          }
          catch (NotSupportedException)
          {
            // Tls1.0 only
            var tls = SecurityProtocolType.Tls;
            // This is the last fallback with no further catch, so a failure here propagates to the
            // caller.
            ServicePointManager.SecurityProtocol = tls;
            return tls;
          }
        }
      }
    }

    #region private methods
    /// <summary>
    /// Converts a list to string.
    /// </summary>
    private static string ListToString(List<string> missingUpdates)
    {
      var rtnStr = string.Empty;
      
      foreach (var update in missingUpdates)
      {
        rtnStr += update + ", ";
      }

      // Example: ["A", "B"] builds "A, B, ", trims to "A, B" and ends as "A, B."; an empty list
      // gives just ".".
      return rtnStr.TrimEnd(' ').TrimEnd(',') + ".";
    }
    
    /// <summary>
    /// Opens security updates in browser, with download link for needed OS.
    /// </summary>
    private static void OpenSecurityUpdatesInBrowser(List<string> updatesList)
    {
      // The architecture picks between the x64 and x86 package for each hotfix.
      var is64BitOs = Environment.Is64BitOperatingSystem;
      var updateDownloadLinks = new Dictionary<string, string>()
      {
        { "KB4490628" , is64BitOs ? "http://catalog.s.download.windowsupdate.com/c/msdownload/update/software/secu/2019/03/windows6.1-kb4490628-x64_d3de52d6987f7c8bdc2c015dca69eac96047c76e.msu" : "http://catalog.s.download.windowsupdate.com/c/msdownload/update/software/secu/2019/03/windows6.1-kb4490628-x86_3cdb3df55b9cd7ef7fcb24fc4e237ea287ad0992.msu" },
        { "KB4474419" , is64BitOs ? "http://catalog.s.download.windowsupdate.com/c/msdownload/update/software/secu/2019/09/windows6.1-kb4474419-v3-x64_b5614c6cea5cb4e198717789633dca16308ef79c.msu" : "http://catalog.s.download.windowsupdate.com/c/msdownload/update/software/secu/2019/09/windows6.1-kb4474419-v3-x86_0f687d50402790f340087c576886501b3223bec6.msu" },
        { "KB4457144" , is64BitOs ? "https://catalog.s.download.windowsupdate.com/d/msdownload/update/software/secu/2018/09/windows6.1-kb4457144-x64_5ca467d42deadc2b2f4010c4a26b4a6903790dd5.msu" : "https://catalog.s.download.windowsupdate.com/d/msdownload/update/software/secu/2018/09/windows6.1-kb4457144-x86_d2d9bc4f25b27fe28b11b2cd18df9b7835f22df3.msu" },
        { "KB3140245"   , is64BitOs ? "https://catalog.s.download.windowsupdate.com/c/msdownload/update/software/updt/2016/04/windows6.1-kb3140245-x64_5b067ffb69a94a6e5f9da89ce88c658e52a0dec0.msu" : "https://catalog.s.download.windowsupdate.com/c/msdownload/update/software/updt/2016/04/windows6.1-kb3140245-x86_cdafb409afbe28db07e2254f40047774a0654f18.msu" }
      };

      foreach (var update in updatesList)
      {
        try
        {
          // IDs without a known link are skipped.
          if (!updateDownloadLinks.ContainsKey(update)) continue;

          var url = updateDownloadLinks[update];
          Process.Start(url);
        }
        catch (Exception)
        {
          // Any failure to launch a link aborts the remaining links and surfaces as a plain
          // exception without the original cause.
          throw new Exception("Update missing");
        }
      }
    }
    
    /// <summary>
    /// Gets a missing security updates if any.
    /// </summary>
    private static List<string> GetMissingSecurityUpdates()
    {
      var installedUpdates = GetInstalledUpdates();
      return GetMissingUpdatesList(installedUpdates);
    }

    /// <summary>
    /// Gets a list of installed updates.
    /// </summary>
    private static List<string> GetInstalledUpdates()
    {
      var installedUpdatesList = new List<string>();
      // Win32_QuickFixEngineering lists installed hotfixes through WMI, and each HotFixID is added
      // as reported.
      using (var updates = new ManagementObjectSearcher("SELECT HotFixID FROM Win32_QuickFixEngineering"))
      using (var hotFixes = updates.Get())
      {
        foreach (var hotFix in hotFixes)
        {
          installedUpdatesList.Add(hotFix["HotFixID"].ToString());
        }
      }
      return installedUpdatesList;
    }

    /// <summary>
    /// Gets the missing updates of the given list of installed updates.
    /// </summary>
    private static List<string> GetMissingUpdatesList(List<string> installedUpdatesList)
    {
      // Starts from every required hotfix and removes each one found installed; what is left is
      // missing.
      var missingList = new List<string>()
      {
        "KB4490628",
        "KB4474419",
        "KB4457144",
        "KB3140245",
      };

      foreach (var installedUpdt in installedUpdatesList)
      {
        // Iterating a copy lets items be removed from missingList inside the loop without
        // invalidating the enumeration.
        var copy = missingList.ToArray();
        foreach (var mUpdt in copy)
        {
          // This is a substring match, so an installed ID that contains a required ID also counts;
          // for example, if only KB4474419 is installed, the other three remain.
          if (installedUpdt.Contains(mUpdt))
          {
            missingList.Remove(mUpdt);
          }
        }
      }
      return missingList;
    }
    #endregion
  }
}
