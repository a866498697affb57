namespace LINQPad.Extensibility.DataContext
{
	/// <summary>
	/// The NuGet packages a connection needs; a driver's OverrideDriverDependencies replaces them.
	/// </summary>
	public class DriverDependencyInfo
	{
		public IConnectionInfo CxInfo { get; }
		public (string ID, string Version)[] NuGetPackages { get; private set; } = [];

		public DriverDependencyInfo (IConnectionInfo cxInfo, IEnumerable<(string ID, string Version)> nuGetPackages = null)
		{
			CxInfo = cxInfo;
			if (nuGetPackages != null) NuGetPackages = nuGetPackages.ToArray ();
		}

		public void ReplaceNuGetPackages ((string ID, string Version)[] packages) => NuGetPackages = packages ?? [];
	}
}
