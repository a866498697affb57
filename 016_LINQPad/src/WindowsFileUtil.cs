using System.Security.AccessControl;
using System.Security.Principal;

namespace LINQPad;

/// <summary>Folder permissions on Windows (on other systems the owner's rights are all that's needed).</summary>
internal static class WindowsFileUtil
{
	// "ALL APPLICATION PACKAGES": what sandboxed (AppContainer) processes run as.
	static readonly SecurityIdentifier AllAppPackages = OperatingSystem.IsWindows() ? new ("S-1-15-2-1") : null;

	/// <summary>Lets sandboxed processes read, write and run files in the folder (created if need be). False if it can't be done.</summary>
	public static bool AssignTempFolderPermissions (string path)
	{
		try
		{
			var dir = Directory.CreateDirectory (path);
			if (!OperatingSystem.IsWindows()) return true;
			var security = dir.GetAccessControl();
			security.AddAccessRule (new FileSystemAccessRule (AllAppPackages, FileSystemRights.Modify,
				InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
			dir.SetAccessControl (security);
			return true;
		}
		catch (Exception ex)
		{
			Log.Write (ex, "AssignTempFolderPermissions");
			return false;
		}
	}

	/// <summary>True when the current user may do everything in the folder.</summary>
	public static bool CurrentUserHasFullFolderPermissions (string path)
	{
		if (!Directory.Exists (path)) return false;
		if (!OperatingSystem.IsWindows())
		{
			// Owner read, write and execute.
			var mode = File.GetUnixFileMode (path);
			return (mode & (UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute)) == (UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
		}
		var user = WindowsIdentity.GetCurrent();
		var sids = new HashSet<SecurityIdentifier> (user.Groups.OfType<SecurityIdentifier>().Append (user.User));
		var rules = new DirectoryInfo (path).GetAccessControl().GetAccessRules (true, true, typeof (SecurityIdentifier)).OfType<FileSystemAccessRule>()
			.Where (r => sids.Contains ((SecurityIdentifier)r.IdentityReference)).ToArray();
		if (rules.Any (r => r.AccessControlType == AccessControlType.Deny && r.FileSystemRights != 0)) return false;
		return rules.Any (r => r.AccessControlType == AccessControlType.Allow && r.FileSystemRights.HasFlag (FileSystemRights.FullControl));
	}
}
