/*
 * Turns the runtime's trusted platform assembly list into case-insensitive maps from file name
 * without extension to full path, each built on first read and then cached. All holds every entry,
 * while Fx keeps only the paths under Program Files\dotnet or under the folder named by the
 * dotnet_root variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LINQPad
{
	static class TPA
	{
		static Dictionary<string, string> _all;
		static Dictionary<string, string> _fx;

		internal static Dictionary<string, string> All
			{
			get
				{
				if (_all == null)
					_all = ((string)AppContext.GetData ("TRUSTED_PLATFORM_ASSEMBLIES"))
						.Split (';')
						.Distinct (StringComparer.OrdinalIgnoreCase)
						.ToDictionary (Path.GetFileNameWithoutExtension, x => x, StringComparer.OrdinalIgnoreCase);

				return _all;
				}
			}

		internal static Dictionary<string, string> Fx
			{
			get
				{
				if (_fx == null)
					{
					var defaultFolder = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ProgramFiles), "dotnet");
					var xcopyFolder = Environment.GetEnvironmentVariable ("dotnet_root");

					_fx = ((string)AppContext.GetData ("TRUSTED_PLATFORM_ASSEMBLIES"))
						.Split (';')
						.Where (f => f.StartsWith (defaultFolder, StringComparison.OrdinalIgnoreCase) || (xcopyFolder != null && f.StartsWith (xcopyFolder, StringComparison.OrdinalIgnoreCase)))
						.Distinct (StringComparer.OrdinalIgnoreCase)
						.ToDictionary (Path.GetFileNameWithoutExtension, x => x, StringComparer.OrdinalIgnoreCase);
					}

				return _fx;
				}
			}
	}
}
