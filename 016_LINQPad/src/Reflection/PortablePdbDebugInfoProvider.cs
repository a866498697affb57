/*
 * Gives the decompiler what a portable PDB knows about a method: its sequence points (IL offset to
 * source line) and the names of its locals, so that decompiled code keeps the original names and
 * can be linked back to IL offsets.
 */
using System.Reflection.Metadata;
using ICSharpCode.Decompiler.DebugInfo;

namespace LINQPad.Reflection;

internal class PortablePdbDebugInfoProvider : IDebugInfoProvider
{
	readonly MetadataReader _pdb;

	public PortablePdbDebugInfoProvider (MetadataReader pdbReader, string sourceFileName)
	{
		_pdb = pdbReader;
		SourceFileName = sourceFileName;
	}

	public string Description => "Portable PDB for " + Path.GetFileName (SourceFileName);
	public string SourceFileName { get; }

	public IList<ICSharpCode.Decompiler.DebugInfo.SequencePoint> GetSequencePoints (MethodDefinitionHandle method)
	{
		var result = new List<ICSharpCode.Decompiler.DebugInfo.SequencePoint>();
		var debugInfo = _pdb.GetMethodDebugInformation (method.ToDebugInformationHandle());
		if (debugInfo.SequencePointsBlob.IsNil) return result;
		foreach (var point in debugInfo.GetSequencePoints())
		{
			string documentUrl = point.Document.IsNil ? null : _pdb.GetString (_pdb.GetDocument (point.Document).Name);
			result.Add (new ICSharpCode.Decompiler.DebugInfo.SequencePoint
			{
				Offset = point.Offset,
				StartLine = point.StartLine,
				StartColumn = point.StartColumn,
				EndLine = point.EndLine,
				EndColumn = point.EndColumn,
				DocumentUrl = documentUrl,
			});
		}
		// The decompiler expects them in IL order; EndOffset is where the next one starts.
		result.Sort ((a, b) => a.Offset.CompareTo (b.Offset));
		for (int i = 0; i < result.Count; i++)
			result[i].EndOffset = i + 1 < result.Count ? result[i + 1].Offset : int.MaxValue;
		return result;
	}

	IEnumerable<LocalVariable> LocalsOf (MethodDefinitionHandle method) =>
		_pdb.GetLocalScopes (method).Select (_pdb.GetLocalScope)
			.SelectMany (scope => scope.GetLocalVariables().Select (_pdb.GetLocalVariable));

	public IList<Variable> GetVariables (MethodDefinitionHandle method) =>
		LocalsOf (method).Select (v => new Variable (v.Index, _pdb.GetString (v.Name))).ToList();

	public bool TryGetName (MethodDefinitionHandle method, int index, out string name)
	{
		foreach (var v in LocalsOf (method))
			if (v.Index == index)
			{
				name = _pdb.GetString (v.Name);
				return true;
			}
		name = null;
		return false;
	}

	public bool TryGetExtraTypeInfo (MethodDefinitionHandle method, int index, out PdbExtraTypeInfo extraTypeInfo)
	{
		extraTypeInfo = default;
		return false;
	}
}
