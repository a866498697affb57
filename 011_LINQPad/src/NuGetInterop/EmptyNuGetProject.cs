/*
 * A NuGet project with no project file behind it, named as a package cache, through which NuGet
 * resolves and installs packages for one target framework. When the official feed is available, it
 * reports two base packages as already installed, so resolution treats them as present. Each
 * install is recorded in DownloadedPackages, except two platform packages, and is copied into the
 * user packages folder unless already there. Uninstalling changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.ProjectManagement;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using LINQPad.NuGetInterop;

namespace LINQPad.NuGetInterop
{
	internal class EmptyNuGetProject : NuGetProject
	{
		public readonly NuGetFramework Framework;
		/// <summary>
		/// When true, GetInstalledPackagesAsync reports netstandard.library 2.0.3 and
		/// Microsoft.NETCore.Platforms 1.1.0; when false, it reports none.
		/// </summary>
		private readonly bool _haveOfficialFeed;
		/// <summary>
		/// Filled by InstallPackageAsync in call order; duplicates are not filtered out.
		/// </summary>
		public readonly List<PackageIdentity> DownloadedPackages = new List<PackageIdentity>();

		public EmptyNuGetProject(NuGetFramework targetFramework, bool haveOfficialFeed)
        {
			Framework = targetFramework;
            // The base class metadata gives the project its display name and target framework.
            InternalMetadata.Add(NuGetProjectMetadataKeys.Name, "LINQPad NuGet Cache");
            InternalMetadata.Add(NuGetProjectMetadataKeys.TargetFramework, targetFramework);

			_haveOfficialFeed = haveOfficialFeed;
		}

        public override Task<IEnumerable<PackageReference>> GetInstalledPackagesAsync(CancellationToken token) => Task.FromResult(
			_haveOfficialFeed ? 
			(IEnumerable<PackageReference>)new[]
			{
				new PackageReference(new PackageIdentity("netstandard.library", new NuGetVersion("2.0.3")), Framework),
				new PackageReference(new PackageIdentity("Microsoft.NETCore.Platforms", new NuGetVersion("1.1.0")), Framework),
			} 
			: new PackageReference[0]);

        public override async Task<bool> InstallPackageAsync(PackageIdentity packageIdentity, DownloadResourceResult downloadResourceResult, INuGetProjectContext nuGetProjectContext, CancellationToken token)
        {
			// The ID check ignores case, so "Microsoft.NETCore.Targets" is excluded too, though it
			// is still added to the folder below.
			if (!packageIdentity.Id.EqualsNoCaseOrdinal("microsoft.netcore.platforms") &&
				!packageIdentity.Id.EqualsNoCaseOrdinal("microsoft.netcore.targets"))
				DownloadedPackages.Add(packageIdentity);

			// The package stream is written to the global packages folder only when PackageInfo
			// reports the package as not yet downloaded.
			if (new PackageInfo(packageIdentity.Id, packageIdentity.Version).IsDownloaded == false)
				await GlobalPackagesFolderUtility.AddPackageAsync(downloadResourceResult.PackageSource, packageIdentity, downloadResourceResult.PackageStream, NuGetServices.UserPackagesRoot,
					Guid.Empty, null, new NuGetLogger(), token).CAF();

			// Returns true even when the package was excluded from the list or was already on
			// disk.
			return true;
		}

		public override Task<bool> UninstallPackageAsync(PackageIdentity packageIdentity, INuGetProjectContext nuGetProjectContext, CancellationToken token) =>
			Task.FromResult(true);
	}
}
