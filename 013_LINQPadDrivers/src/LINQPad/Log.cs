/*
 * Reports whether a devmachine marker file exists in the user's LINQPad folder; it is checked on
 * first access and then cached.
 */
using System.IO;

namespace LINQPad
{
	static class Log
	{
		static bool? _devMachine;
		
		public static bool DevMachine
		{
			get
			{
				return _devMachine ??= File.Exists(Path.Combine(System.Environment.GetFolderPath(GlobalConstants.IsUnix ? System.Environment.SpecialFolder.UserProfile : System.Environment.SpecialFolder.LocalApplicationData), (GlobalConstants.IsUnix ? "." : "") + "LINQPad", "devmachine"));
			}
		}
	}
}
