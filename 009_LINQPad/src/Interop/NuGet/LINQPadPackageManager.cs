/*
 * Resolves a NuGet package by id, version and prerelease flag from the source and local
 * repositories, then installs it against the given target framework.
 */
using NuGet;

using os = System.OperatingSystem;
using Version = System.Version;
using System;
using System.Runtime.Versioning;

namespace LINQPad.Interop.NuGet
{
	internal class LINQPadPackageManager : PackageManager
	{
		public LINQPadPackageManager(IPackageRepository sourceRepository, string path) : base(sourceRepository, path) { }

		public void InstallForFrameworkVersion(string id, FrameworkName framework, SemanticVersion version, bool allowPrerelease)
		{
			var package = PackageRepositoryHelper.ResolvePackage(SourceRepository, LocalRepository, id, version, allowPrerelease);
			InstallPackage(package, framework, false, allowPrerelease, false);
		}
	}
}
