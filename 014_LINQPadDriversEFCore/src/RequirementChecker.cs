/*
 * Checks that the user's data-context assembly can run here: the file exists and the .NET version it
 * targets is installed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.EFCore
{
	static class RequirementChecker
	{
		/// <summary>Null when the custom assembly's requirements are met; else what is wrong.</summary>
		public static string GetAssemblyRequirementsError (IConnectionInfo cxInfo)
		{
			var path = cxInfo.CustomTypeInfo?.GetAbsoluteCustomAssemblyPath ();
			if (string.IsNullOrEmpty (path)) return null;
			if (!File.Exists (path)) return $"The assembly '{path}' does not exist.";

			var target = GetTargetFramework (path);   // e.g. .NETCoreApp,Version=v8.0
			if (target == null || !target.StartsWith (".NETCoreApp", StringComparison.OrdinalIgnoreCase)) return null;
			var versionText = target.Substring (target.IndexOf ("Version=v", StringComparison.OrdinalIgnoreCase) + 9);
			if (!Version.TryParse (versionText, out var required)) return null;

			var installed = DataContextDriver.GetHighestInstalledFrameworkVersion ();
			return installed.Major < required.Major
				? $"'{Path.GetFileName (path)}' targets .NET {required.Major}.{required.Minor}, but the highest .NET installed is {installed.Major}.{installed.Minor}."
				: null;
		}

		/// <summary>The assembly's TargetFrameworkAttribute value, read from its metadata.</summary>
		static string GetTargetFramework (string path)
		{
			using var stream = File.OpenRead (path);
			using var pe = new PEReader (stream);
			if (!pe.HasMetadata) return null;
			var md = pe.GetMetadataReader ();
			foreach (var h in md.GetAssemblyDefinition ().GetCustomAttributes ())
			{
				var attr = md.GetCustomAttribute (h);
				if (attr.Constructor.Kind != HandleKind.MemberReference) continue;
				var ctor = md.GetMemberReference ((MemberReferenceHandle)attr.Constructor);
				if (ctor.Parent.Kind != HandleKind.TypeReference) continue;
				if (md.GetString (md.GetTypeReference ((TypeReferenceHandle)ctor.Parent).Name) != "TargetFrameworkAttribute") continue;
				var blob = md.GetBlobReader (attr.Value);
				blob.ReadUInt16 ();   // prolog
				return blob.ReadSerializedString ();
			}
			return null;
		}
	}
}
