/*
 * Resolves per-user, shared and program folder paths for the host OS. The user data folders can be
 * overridden by the LINQPAD_APPDATA and LINQPAD_LOCALAPPDATA environment variables, which are
 * accepted only if the folder exists or can be created; otherwise a platform default is used. The
 * public fields are computed at type initialization, while the versioned and program folders are
 * resolved lazily and cached on first read.
 */
using Microsoft.Win32;

namespace LINQPad;

internal class SpecialFolders
{
	/// <summary>
	/// Declared first because static fields initialize in textual order and later initializers read
	/// it.
	/// </summary>
	public static string UserProfileFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

	// This folder remains while uninstalling or upgrading, so its up to us to cleanup 
	//................. Windows: C:\ProgramData
	//................. Unix: ~/.local/share
	public static readonly string CommonAppData = Path.Combine(GlobalConstants.IsUnix ? Path.Combine(UserProfileFolder, ".local", "share") : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LINQPad"); 

	/// <summary>
	/// On Unix the home folder stands in for Documents.
	/// </summary>
	public static string MyDocuments = GlobalConstants.IsUnix ? UserProfileFolder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

	//................. Windows: C:\Users\User\AppData\Roaming
	//................. Mac: ~/.config
	//................. Linux: ~/.config
	public static string UserDataLINQPad = NullIfFolderInvalid(Environment.GetEnvironmentVariable("LINQPAD_APPDATA")) ?? ((GlobalConstants.IsUnix && !GlobalConstants.IsMac) ? Path.Combine(UserProfileFolder, ".config", "LINQPad") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LINQPad"));
	
	//................. Windows: C:\Users\User\AppData\Local
	//................. Mac: ~/.local/share
	//................. Linux: ~/.local/share
	public static string LocalUserDataLINQPad = NullIfFolderInvalid(Environment.GetEnvironmentVariable("LINQPAD_LOCALAPPDATA")) ?? ((GlobalConstants.IsUnix && !GlobalConstants.IsMac) ? Path.Combine(UserProfileFolder, ".local", "share", "LINQPad") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LINQPad"));

	private const string ProgramSubPath = "LINQPad";

	private static string _versionedLocalUserFolder;

	public static string LocalUserVersioned
	{
		get
		{
			if (_versionedLocalUserFolder is null)
			{
				// One folder per exact release, named after VersionString.
				_versionedLocalUserFolder = Path.Combine(LocalUserDataLINQPad, AppVersion.VersionString);
				
				// Touch the folder's access date so that it counts as recently used
				try
				{
					// The folder is touched only if present; the getter never creates it, and a
					// failure to set the time is ignored.
					if (Directory.Exists(_versionedLocalUserFolder))
						 new DirectoryInfo(_versionedLocalUserFolder).LastAccessTimeUtc = DateTime.UtcNow;
				}
				catch {}
			}
			
			return _versionedLocalUserFolder;
		}
	}

	private static string _programFiles;
	private static string _programFilesX86;
	private static string _programFilesX64;
	private static string _windows;
	
	//////

	public static string ProgramFiles
	{
		get
		{
			if (_programFiles is null)
			{
				_programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			}
			
			return _programFiles;
		}
	}

	public static string ProgramFilesX86
	{
		get
		{
			if (_programFilesX86 is null)
			{
				_programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
				// If the system reports no x86 folder, or it doesn't exist, the ordinary Program
				// Files folder is used instead.
				if (string.IsNullOrEmpty(_programFilesX86) || !Directory.Exists(_programFilesX86))
					_programFilesX86 = ProgramFiles;
			}
			
			return _programFilesX86;
		}
	}

	// We remove (x86) from the path in case we're a 32-bit process on x64
	public static string ProgramFilesX64
	{
		get
		{
			if (_programFilesX64 is null)
			{
				_programFilesX64 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				// e.g. "C:\Program Files (x86)" loses its last five characters and the trailing
				// space, giving "C:\Program Files", which is used only if it exists.
				if (_programFilesX64.EndsWith("(x86)", StringComparison.InvariantCultureIgnoreCase))
				{
					var s = _programFilesX64.Substring(0, _programFilesX64.Length - 5).Trim();
					if (Directory.Exists(s))
						_programFilesX64 = s;
				}
			}

			return _programFilesX64;
		}
	}

	public static string Windows
	{
		get
		{
			if (_windows is null)
			{
				_windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
			}
			
			return _windows;
		}
	}
	
	//////

	public static string NullIfFolderInvalid(string folder)
	{
		// Null, empty or whitespace values, such as an unset environment variable, mean there is
		// no override.
		if (string.IsNullOrWhiteSpace(folder))
			return null;

		try
		{
			// Creates the folder if it doesn't exist
			if (!Directory.Exists(folder))
				Directory.CreateDirectory(folder);

			return folder;
		}
		catch
		{
			// Any failure creating the folder yields null, so callers fall back to their default
			// path.
			return null;
		}
	}
}
