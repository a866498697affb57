/*
 * Removes NuGet reference directives from script source and collects the packages they name. Each
 * line is tested against the `#r "nuget: …"` and `#:package …` forms. A matching line is dropped
 * and its spec is parsed into package references, and every other line is kept. Packages are
 * merged by ID without regard to case.
 */
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LINQPad.UI.NuGetUI;

static class NuGetDirectiveExtractor
{
	static Regex[] _patterns;
	static Regex[] _commentPatterns;

	public static string ExtractNuGetDirectives (string code, out List <NuGetPackageRef> packages)
	{
		packages = [];

		// Null input comes back as null with an empty package list.
		if (code is null)
			return code;

		// The regexes are built on the first call and then reused.
		_patterns ??= [
			new Regex(@"^\s*#r:?\s*""\s*nuget\s*:\s*(?<spec>[^""]+?)\s*""\s*($|//)", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex(@"^\s*#:\s*package\s+(?<spec>.+?)\s*($|//)", RegexOptions.IgnoreCase | RegexOptions.Compiled)
		];

		var lines = code.Split('\n');
		var resultLines = new List <string> (lines.Length);

		var pkgLookup = new Dictionary <string, NuGetPackageRef> (StringComparer.OrdinalIgnoreCase);

		foreach (var rawLine in lines)
		{
			// Output lines are rejoined with "\n", so CRLF input comes back with LF endings.
			var line = rawLine.TrimEnd('\r');

			string spec = null;

			foreach (var pattern in _patterns.AsEnumerable ())
			{
				var match = pattern.Match(line);
				if (match.Success)
				{
					spec = match.Groups["spec"].Value;
					break;
				}
			}

			if (spec is null)
				resultLines.Add(line);
			else
			{
				foreach (var pkg in ParseSpec(spec))
				{
					if (!pkgLookup.TryGetValue(pkg.ID, out var existingPkg))
						pkgLookup[pkg.ID] = pkg;
					else if (existingPkg.Version == null && pkg.Version != null)
						pkgLookup[pkg.ID] = pkg;
				}
			}
		}

		packages.AddRange(pkgLookup.Values);

		return string.Join("\n", resultLines);
	}

	static IEnumerable <NuGetPackageRef> ParseSpec (string spec)
	{
		// Split on commas or semicolons, but make the spec for each package easy to parse.

		var tokens = spec.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

		for (var i = 0; i < tokens.Length; i++)
		{
			var token = tokens[i];

			var packageID = token;
			string versionString = null;

			var at = token.IndexOf('@');
			// Requiring at > 0 means a leading '@' stays part of the ID.
			if (at > 0)
			{
				packageID = token.Substring(0, at);
				versionString = token.Substring(at + 1);
			}
			else if (i + 1 < tokens.Length && NuGetVersion.TryParse(tokens[i + 1], out _))
				versionString = tokens[++i];  // -Id 1.0 syntax, assume.

			NuGetVersion parsedVersion = null;

			// A version that is missing or fails to parse leaves the reference without a version.
			if (!string.IsNullOrWhiteSpace(versionString))
				NuGetVersion.TryParse(versionString, out parsedVersion);

			yield return new NuGetPackageRef(packageID, false, parsedVersion);
			versionString = null;
			parsedVersion = null;
		}
	}
}
