/*
 * Wraps one NuGet package source. The active source is chosen from a per-user XML list, and a
 * single default agent is cached until the saved list points elsewhere. The agent searches the
 * remote or local repository one page at a time, downloads packages on a background worker behind
 * a modal progress dialog, and turns downloaded packages into assembly paths. Per-package settings
 * live as plain text files in a folder named after the package ID under the local repository root.
 * Latest-version checks either send batched OData queries, whose rows are read into
 * VersionedPackageID, or ask the repository once per package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Data.OData;
using System.Data.Services.Common;

namespace LINQPad
{
    using LINQPad.UI;
    using Microsoft.Win32;
    using NuGet;
    using System.Xml.Linq;
	using System.Data.Services.Client;
	
	internal class NuGetAgent
	{
		/// <summary>
		/// A null or empty address falls back to the official feed. The local repository folder is
		/// created here so later directory scans and per-package file writes find it.
		/// </summary>
		public NuGetAgent(string baseAddress)
		{
			if((baseAddress ?? "").Length == 0)
				baseAddress = DefaultNuGetUri;
			this.BaseAddress = baseAddress;
			if (Directory.Exists(LocalRepositoryRoot) == false)
				Directory.CreateDirectory(LocalRepositoryRoot);
		}

		/// <summary>
		/// Lazily built by Default; WriteSources sets it back to null so the next Default read
		/// rebuilds it.
		/// </summary>
		static NuGetAgent _default;

		public readonly string BaseAddress;
		/// <summary>
		/// Holds one subfolder per package ID, which GetLocalPackages scans and which holds the
		/// exclusion and namespace-import files.
		/// </summary>
		public readonly string LocalRepositoryRoot = Path.Combine(Program.LocalUserDataFolder, "NuGet");

		/// <summary>
		/// Page size for Search: page 2 skips 40 results and takes the next 20.
		/// </summary>
		public static readonly int SearchPageSize = 20;
		public static readonly string DefaultNuGetUri = "https://nuget.org/api/v2/";
		public static readonly string DefaultNuGetName = "Nuget official package source";

		public static readonly string NuGetSourcesPath = Path.Combine(Program.UserDataFolder, "NuGetSources.xml");

		/// <summary>
		/// Any load or parse failure, or a single invalid entry, discards the whole list. The
		/// official source is appended when no entry carries its name, so the result is never empty
		/// and Default's First() has an item. Entries are indexed by element position, and the
		/// appended default gets the next index.
		/// </summary>
		public static IEnumerable<NuGetSourceItem> ReadSources()
		{
			var items = new List<NuGetSourceItem>();

			try
			{
				if (File.Exists(NuGetSourcesPath))
					items.AddRange(XElement.Load(NuGetSourcesPath).Elements("Source").Select((e,i) => new NuGetSourceItem(i, e)));
			}
			catch
			{
				items.Clear();
			}

			if (items.Any(s => !s.IsValid()))
				items.Clear();

			if (!items.Any(s => s.Name == DefaultNuGetName))
				items.Add(new NuGetSourceItem(items.Count, DefaultNuGetName, DefaultNuGetUri));

			return items;
		}

		/// <summary>
		/// With fewer than two entries the file is deleted, so ReadSources falls back to the
		/// official source alone.
		/// </summary>
		public static void WriteSources(IList<NuGetSourceItem> sources)
		{        
            if(sources.Count < 2)
			{
			    if (File.Exists(NuGetSourcesPath))
			        File.Delete(NuGetSourcesPath);
			}
			else
            new XElement("NuGetSources", sources.Select(i => i.ToXElement())).Save(NuGetSourcesPath);

			// Reset so we can refresh
			if(sources.Count == 0) return;
			// The cached agent is dropped only when the source Default picks (the first enabled one,
			// else the first) has another URI, so the next Default read recreates it from the saved list.
			if(_default != null && (sources.FirstOrDefault(i => i.Enabled) ?? sources[0]).Uri != _default.BaseAddress)
				_default = null;
		}
		
		/// <summary>
		/// ReadSources always returns at least one entry, so First() succeeds when no source is
		/// enabled.
		/// </summary>
		public static NuGetAgent Default
		{
			get
			{
				if(_default == null)
				{
					var sources = ReadSources();
					var s = sources.FirstOrDefault(i => i.Enabled);
					if(s == null) s = sources.First();
					_default = new NuGetAgent(s.Uri);
				}

				return _default;
			}
		}

		/// <summary>
		/// Environment.Version reports 4.0.30319 for both 4.0 and 4.5. Revision 17929 or later is
		/// read as 4.5, so 4.0.30319.18408 gives 4.5 and 4.0.30319.1 gives 4.0. Any other runtime
		/// version is returned unchanged.
		/// </summary>
		public static Version GetFWVersion()
		{
			if(Environment.Version.Major == 4 && Environment.Version.Minor == 0)
				return Environment.Version >= new Version(4, 0, 30319, 17929) ? new Version(4, 5) : new Version(4, 0);
			return Environment.Version;
		}
		
		/// <summary>
		/// Exact ordinal string match, so a missing trailing slash or different casing counts as
		/// non-default.
		/// </summary>
		public bool IsDefaultUri
		{
			get {return this.BaseAddress == DefaultNuGetUri;}	
		}
		
		/// <summary>
		/// Created from BaseAddress on first use and reused for the agent's lifetime.
		/// </summary>
		IPackageRepository _packageRepository;
		public IPackageRepository PackageRepository
		{
            get
            {
    			if(_packageRepository == null)
				    _packageRepository = PackageRepositoryFactory.Default.CreateRepository(this.BaseAddress);
                return _packageRepository;
            }
		}

		/// <summary>
		/// The query is only built here and runs at ToArray, so filtering, ordering and paging
		/// become part of one repository request. searchOrder 0 sorts by downloads descending, 1 by
		/// title A–Z, and any other value by title Z–A. page is zero-based.
		/// </summary>
		public IPackage[] Search(string term, int searchOrder, int page)
		{
			var packs = PackageRepositoryExtensions.Search(PackageRepository, term, true);

			// Keeps rows flagged as latest stable or latest overall, so a package with a newer
			// prerelease can appear twice.
			if(PackageRepository.SupportsPrereleasePackages)
				packs = packs.Where(r => r.IsLatestVersion || r.IsAbsoluteLatestVersion);
			else
				packs = packs.Where(r => r.IsLatestVersion);

			IOrderedQueryable<IPackage> ordered;
			
			// For a local folder repository, results are grouped by ID and release status, and
			// only the highest version in each group is kept.
			if(PackageRepository is LocalPackageRepository)
			{
				packs =
					from p in packs
                    group p by new { p.Id, R = p.IsReleaseVersion() } into g
                    select g.OrderByDescending(p => p.Version).First();
			}

			if(searchOrder == 0)
				packs = ordered = packs.OrderByDescending(r => r.DownloadCount);
			else if(searchOrder == 1)
				packs = ordered = packs.OrderBy(r => r.Title); // Note that we can't do OrderBy().ThenBy()
			else
				packs = ordered = packs.OrderByDescending(r => r.Title);
			
			// Page 0 and negative pages skip nothing.
			if(page > 0)
			{
				packs = packs.Skip(page * SearchPageSize);
			}
			packs = packs.Take(SearchPageSize);
			try
			{
				return packs.ToArray();
			}
			catch(InvalidOperationException ex)
			{
				// Only the chain InvalidOperationException → DataServiceQueryException →
				// DataServiceClientException is handled, matched by type name; anything else is
				// rethrown unchanged.
				var dse = ex.InnerException;
				if(dse == null || dse.GetType().Name != "DataServiceQueryException") throw;
				var dsex = dse.InnerException; // DataServiceClientException
				if(dsex == null || dsex.GetType().Name != "DataServiceClientException") throw;
				string problem;
				try
				{
					// The client exception's message carries the server's XML error body; the
					// inner exception's message in the data-services metadata namespace is
					// extracted.
					var resp = XElement.Parse(dsex.Message);
					problem = resp.Descendants("{http://schemas.microsoft.com/ado/2007/08/dataservices/metadata}internalexception").First().Element("{http://schemas.microsoft.com/ado/2007/08/dataservices/metadata}message").Value;
				}
				catch // Be prepared in case the format changes upstream, just print whole message instead.
				{
					throw dsex;
				}
				
				// The server's message is wrapped in DisplayToUserException with a fixed prefix.
				throw new DisplayToUserException("Error executing NuGet query: " + problem);
			}	
		}

		public NuGetRepositoryRoot GetRepositoryRoot(NuGetPackageRef mainPackageRef)
		{
			return new NuGetRepositoryRoot(this, mainPackageRef);
		}
		
		// SHOULD ALWAYS BE EXPLICIT REQUEST TO DOWNLOAD/UPDATE PACKAGE.
		// This is because NuGet update can break binary compatibility.
		public void DownloadPackages(params NuGetPackageRef[] packageRefs)
		{
            // The worker stops at the first package whose Download returns false. The progress
            // callback captures form and writes nothing until the form is assigned.
            var bgw = new System.ComponentModel.BackgroundWorker() { WorkerSupportsCancellation = true };;
            var cancelToken = new CancelToken();

            WorkerForm form = null;
            List<Func<bool>> continuations = new List<Func<bool>>();
            bgw.DoWork += (param0, param1) =>
            {
                foreach (var r in packageRefs)
                {
                    Func<bool> continuation;
                    NuGetRepositoryRoot dp = this.GetRepositoryRoot(r);
                    bool retVal = dp.Download(cancelToken, (msg => {if (form != null) form.ProgressMessage = "Getting: " + msg.Host + msg.AbsolutePath;}), out continuation);
                    // Continuations are gathered even for the package whose download failed, and
                    // all gathered ones still run afterwards.
                    if (continuation != null) continuations.Add(continuation);
                    if (!retVal)
                    {
                        return;
                    }
                }
            };

            // ShowDialog is modal, so the continuation loop below runs on the calling thread only
            // once the dialog has closed.
            using (form = new WorkerForm(bgw, "Downloading NuGet package", true)) {
                form.Width += 100;
                form.ShowDialog();
            }

            foreach (var c in continuations)
                c();
		}

        // Packages that are in the local repository
        public NuGetRepositoryRoot[] GetLocalPackages()
        {
            if (!Directory.Exists(LocalRepositoryRoot)) return new NuGetRepositoryRoot[0];
            // Each subfolder name is taken as a package ID, and folders whose root is not IsValid
            // are dropped.
            return new DirectoryInfo(LocalRepositoryRoot).GetDirectories().Select(d => GetRepositoryRoot(new NuGetPackageRef(d.Name))).Where(d => d.IsValid).ToArray();
        }

		// Returns paths of assemblies from IDs supplied.
		// Reads AssemblyExcludes.txt from the package and removes aassemblies mentioned there
		// from the returned array
		public string[] ResolveNuGetAssemblies(NuGetPackageRef[] packageIDs, bool ignoreExclusions = false)
		{
			if(packageIDs == null || packageIDs.Length == 0) return new string[0];
			var localPackages = packageIDs.Select(name => GetRepositoryRoot(name)).Where(r => r.IsValid /* Valid indicates that package is downloaded*/);

			// If multiple versions of packages are downloaded, grab latest versions
			var applicablePackages =
				from p in localPackages.SelectMany(r => r.ApplicablePackages)
				group p by p.ID into g
				select g.OrderByDescending(p => p.Version).First();
			// Grouping by ID across all roots keeps one version per package. For example, if one
			// root yields C 1.0 and another C 2.0, only C 2.0 is resolved.
			var pkgArray = applicablePackages.ToArray();
			
			var excludedAssemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// Exclusions come from each requested ID's AssemblyExcludes.txt and are matched
			// against file names only, ignoring case, across every package.
			if(!ignoreExclusions)
				excludedAssemblies.AddRange(packageIDs.SelectMany(p => GetAssemblyExcludes(p.ID)).Distinct());

			// Make sure we don't reference the same assembly twice, because it won't appear as the same type, confusing the crap out of runtime type resolution when types are inferred from multiple assemblies.
			return pkgArray.SelectMany(p => p.GetApplicableAssemblyReferences().Union(p.GetFrameworkAssemblies())).Distinct(new FileNameComparer()).Where(f => !excludedAssemblies.Contains(Path.GetFileName(f))).ToArray();
		}

		/// <summary>
		/// The folder is created even if the package was never downloaded. An empty array leaves an
		/// empty file, unlike SetAssemblyExcludes, which deletes it.
		/// </summary>
		public void SetDefaultNamespaceImports(string packageID, string[] namespaces)
		{
			var assyExcludesDir = Path.Combine(LocalRepositoryRoot, packageID);
			if(!Directory.Exists(assyExcludesDir))
				Directory.CreateDirectory(assyExcludesDir);
			File.WriteAllLines(Path.Combine(assyExcludesDir, "DefaultNamespaceImports.txt"), namespaces);
		}

		/// <summary>
		/// A missing file yields an empty array; otherwise lines are returned exactly as stored.
		/// </summary>
		public string[] GetDefaultNamespaceImports(string packageID)
		{
			var implicitNamespacesPath = Path.Combine(LocalRepositoryRoot, packageID, "DefaultNamespaceImports.txt");
			if(!File.Exists(implicitNamespacesPath))
			  return new string[0];
			return File.ReadAllLines(implicitNamespacesPath);
		}
		
		/// <summary>
		/// A null or empty list deletes the file, so GetAssemblyExcludes then returns no entries.
		/// </summary>
		public void SetAssemblyExcludes(string packageID, string[] assemblies)
		{
			var assyExcludesDir = Path.Combine(LocalRepositoryRoot, packageID);
			if(!Directory.Exists(assyExcludesDir))
				Directory.CreateDirectory(assyExcludesDir);
			var assyExcludesPath = Path.Combine(assyExcludesDir, "AssemblyExcludes.txt");
			if(assemblies == null || assemblies.Length == 0)
			{
				if(File.Exists(assyExcludesPath))
					File.Delete(assyExcludesPath);
			}
			else
				File.WriteAllLines(assyExcludesPath, assemblies);
		}

		public string[] GetAssemblyExcludes(string packageID)
		{
			var assyExcludesPath = Path.Combine(LocalRepositoryRoot, packageID, "AssemblyExcludes.txt");
			if(!File.Exists(assyExcludesPath))
              return new string[0];
			return File.ReadAllLines(assyExcludesPath);
		}
		
		/// <summary>
		/// OData feeds are queried in two batched passes split by AllowPrelease; other repositories
		/// get one FindPackage call per package. IDs the source doesn't return are absent from the
		/// result.
		/// </summary>
		public Dictionary<NuGetPackageRef, SemanticVersion> GetLatestVersionsOfLocalPackages(NuGetRepositoryRoot[] localPackages)
		{
			var result = new Dictionary<NuGetPackageRef, SemanticVersion>();
			
			if(PackageRepository is DataServicePackageRepository)
			{
			    PopulateLatestPackageVersions(localPackages.Where(p => !p.MainPackageRef.AllowPrelease).Select(p => p.MainPackageRef.ID).ToArray(), false, result);
			    PopulateLatestPackageVersions(localPackages.Where(p => p.MainPackageRef.AllowPrelease).Select(p => p.MainPackageRef.ID).ToArray(), true, result);
			    
			    return result;
            }
            
            foreach(var localPackage in localPackages)
            {
				// A null version asks for the latest one, including prereleases when the ref
				// allows them.
				var latestVersion = PackageRepository.FindPackage(localPackage.MainPackageRef.ID, (SemanticVersion)null, localPackage.MainPackageRef.AllowPrelease, false);
				if(latestVersion != null)
					result[localPackage.MainPackageRef] = latestVersion.Version;
            }
                
            return result;
		}

		void PopulateLatestPackageVersions(string[] packageIDs, bool allowPrerelease, Dictionary<NuGetPackageRef, SemanticVersion> results)
        {
            if(packageIDs.Length == 0) return;
            
            const int chunkSize = 10;
            
            // The relative query URIs built below resolve against the repository source.
            var context = new DataServiceContext(new Uri(PackageRepository.Source));

			// IDs are sent ten per request: 23 IDs give Ceiling(2.3) = 3 requests, of 10, 10 and 3
			// IDs.
			for(int i = 0; i < Math.Ceiling((double)packageIDs.Length / chunkSize); i++)
			{
			    // Each ID becomes an OData equality test, with single quotes doubled as OData
			    // string escaping, so a'b is sent as 'a''b'.
			    string query = "Packages()?$filter=(" + string.Join(" or ", packageIDs.Skip(i * chunkSize).Take(chunkSize).Select(p => "(Id eq '" + p.Replace("'", "''") + "')")) + ") and ";

                if (allowPrerelease)
                    query += "(IsLatestVersion or IsAbsoluteLatestVersion)";
                else
                    query += "IsLatestVersion";
                    
                // Only Id and Version are projected, so Summary on the returned rows stays null.
                query += "&$select=Id,Version";
                    
                foreach (var p in context.Execute<VersionedPackageID>(new Uri(query, UriKind.Relative)))
                {
                    SemanticVersion v;
                    // Rows with unparseable versions are skipped. When both a latest-stable row
                    // and a latest-overall row arrive for one key, the higher version is kept.
                    if (SemanticVersion.TryParse(p.Version, out v))
                    {
                        var name = new NuGetPackageRef(p.Id, allowPrerelease);
                        SemanticVersion sv;
                        if (!results.TryGetValue(name, out sv) || sv < v)
                            results[name] = v;
                    }
                }
			}
        }
	}

    /// <summary>
    /// Entity type that DataServiceContext reads the query rows into. It is keyed by Id and
    /// Version, maps Id to the Atom title and Summary to the Atom summary, and is marked as a media
    /// entry.
    /// </summary>
    [DataServiceKey("Id", "Version"), EntityPropertyMapping("Id", SyndicationItemProperty.Title, SyndicationTextContentKind.Plaintext, false), EntityPropertyMapping("Summary", SyndicationItemProperty.Summary, SyndicationTextContentKind.Plaintext, false),
HasStream]
    class VersionedPackageID
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public string Summary { get; set; }
    }
}
