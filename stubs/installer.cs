// Stand-in for the downloaded installers (ndp48-web.exe and WebInstaller*.exe, which are Microsoft's and
// ZentaVik's). Built once per name; the assembly name says which one runs, as the download is renamed.
// Each appends "<name> <arguments>" to $STANDIN_LOG (standard error when unset); ndp48-web also
// records .NET 4.8 in the (stand-in) registry, unless STANDIN_NDP48_EXIT gives the exit code of a failed
// install.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

internal static class Installer
{
    private static int Main(string[] args)
    {
        var name = Assembly.GetExecutingAssembly().GetName().Name;
        var log = Environment.GetEnvironmentVariable("STANDIN_LOG");
        var line = (name + " " + string.Join(" ", args)).Trim() + Environment.NewLine;
        if (string.IsNullOrEmpty(log))
            Console.Error.Write(line);
        else
            File.AppendAllText(log, line);

        if (name != "ndp48-web")
            return 0;
        var failure = Environment.GetEnvironmentVariable("STANDIN_NDP48_EXIT");
        if (!string.IsNullOrEmpty(failure))
            return int.Parse(failure);
        using (var ndpKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
        {
            ndpKey.SetValue("Release", 528040);
            ndpKey.SetValue("Servicing", 0);
        }
        return 0;
    }
}
