/*
 * Reads the Windows version, preferring registry values, and decides from it whether the OS can
 * run .NET Framework 4.8 or is Windows 7.
 */
using System;
using Microsoft.Win32;

namespace WebBootstrapper.Helpers
{
	public static class OsHelpers
	{
		private static Version GetOsVersion()
		{
			Version osVersion = Environment.OSVersion.Version;
			try
			{
				var registryKey = Registry.LocalMachine.OpenSubKey(
				@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", RegistryKeyPermissionCheck.ReadSubTree);
				if (registryKey != null)
				{
					// Newer systems store CurrentMajorVersionNumber, giving major.minor.build such
					// as 10.0.19045; older ones only have CurrentVersion, so 6.1 plus build 7601
					// gives 6.1.7601.
					osVersion = !string.IsNullOrEmpty(registryKey.GetValue("CurrentMajorVersionNumber", string.Empty).ToString())
						? new Version(registryKey.GetValue("CurrentMajorVersionNumber") + "." + registryKey.GetValue("CurrentMinorVersionNumber") + "." + registryKey.GetValue("CurrentBuildNumber"))
						: new Version(registryKey.GetValue("CurrentVersion") + "." + registryKey.GetValue("CurrentBuildNumber"));
					registryKey.Close();
				}
			}
			catch (Exception)
			{
			}
			// Any registry or parsing failure falls back to Environment.OSVersion.
			return osVersion;
		}

    /// <summary>
    /// Simple check based on https://docs.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed
    /// Assumption: If Windows OS version > 10.0.14392 (Windows 10 Anniversary Update) it is an OS released at a release date later those requirement were documented, therefore we can consider it OK.
    /// </summary>
    public static bool IsNET48Ready()
		{
      Version ver = GetOsVersion();
      // Majors 11 and above pass without further checks; any major other than 6, 10 or these
      // fails.
      if(ver.Major >= 11)
        return true;
			switch (ver.Major)
			{
				case 6:
					switch (ver.Minor)
					{
						case 1: // Win7 (6.1) gets .Net 4.8 with its Windows Update Rollup of April 2019 (and security updates - https://catalog.s.download.windowsupdate.com/c/msdownload/update/software/updt/2019/04/windows6.1-kb4492794-x64_class_ce35a651b39c168736c96d88f29a46956f792c1a.msu)
							return true;

						case 2: // Win8.0 do not get .Net 4.8 (but 4.7.1)
							return false;

						case 3: // Win 8.1 gets .Net 4.8 with its Windows Update Rollup of April 2019 https://www.microsoft.com/en-us/download/details.aspx?id=56071
							return true;

						// Other 6.x minors, such as 6.0, return false.
						default:
							return false;
					}
				case 10:
					// Example: 10.0.14393 passes, while 10.0.10586 fails.
					if (ver.Build >= 14393) // Windows 10 Anniversary Update
						return true;
					return false;
				default:
					return false;
			}
		}

	  public static bool IsWin7()
	  {
	    Version ver = GetOsVersion();
	    // Only major 6 with minor 1 counts, for any build.
	    if (ver.Major == 6 && ver.Minor == 1)
	    {
	      return true;
	    }
	    return false;
	  }
  }
}
