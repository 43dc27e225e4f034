/*
 * Locks down a directory's access list, and clears a directory's contents while keeping the
 * directory itself.
 */
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using System.IO;

namespace WebBootstrapper.Helpers
{
	static class DirectoryHelpers
	{
		public static void SecureDirectoryAccess(string path)
		{
			if (Directory.Exists(path))
			{
				// The descriptor built from this SDDL string replaces the whole access list of the
				// path; a path that does not exist is left untouched.
				string strPermissions = "D:PAI(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)";
				FileSecurity security = new FileSecurity();
				security.SetSecurityDescriptorSddlForm(strPermissions);
				// Mono does not implement access control; Windows sets it as before.
				try { File.SetAccessControl(path, security); } catch (System.PlatformNotSupportedException) { }
			}
		}

		public static void EmptyDirectory(string path)
		{
			var di = new DirectoryInfo(path);
			var files = di.GetFiles();
			foreach (var file in files)
			{
				file.Delete();
			}
			// Subdirectories are deleted recursively after the files; a missing path throws from
			// GetFiles.
			var dirs = di.GetDirectories();
			foreach (var dir in dirs)
			{
				dir.Delete(true);
			}
		}
	}
}
