/*
 * Reads assembly metadata without loading the assembly, using PEReader and MetadataReader. A
 * hand-written PE header walk first decides whether a file is managed, and a MetadataReader is
 * created only when it is. Queries return null, false or an empty result when that reader is
 * absent. Static helpers open a file, run one query and dispose the reader. Type queries are lazy,
 * so they must be enumerated before Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;

namespace LINQPad.Reflection;

internal class FastAssemblyReader : IDisposable
{
	Stream _stream;
	PEReader _peReader;
	MetadataReader _reader;
	/// <summary>
	/// Set only by the stream constructor; in the path constructor the PEReader, created without
	/// LeaveOpen, closes the file itself.
	/// </summary>
	bool _disposeStream;

	public readonly bool HasMetadata;

	#region Static methods

	public static AssemblyName[] GetReferences(string path)
	{
		using var reader = new FastAssemblyReader(path);
		return reader.GetReferences();
	}

	public static string GetTargetFramework(string path)
	{
		using var reader = new FastAssemblyReader(path);
		if (!reader.HasMetadata) return null;
		return reader.GetTargetFramework();
	}

	public static bool HasComTypes(string path)
	{
		// An unreadable or non-PE file gives a null reader and false instead of throwing; using
		// accepts the null.
		using var reader = UtilCore.Try(() => new FastAssemblyReader(path), null);
		return reader != null && reader.HasMetadata && !string.IsNullOrEmpty(reader.GetComImportName());
	}

	public static Version GetVersion(string path)
	{
		using var reader = new FastAssemblyReader(path);
		if (!reader.HasMetadata) return null;
		return reader.GetVersion();
	}

	public static string [] GetNamespaces(string path)
	{
		using var reader = new FastAssemblyReader(path);
		return reader.GetNamespaces().ToArray();
	}

	#endregion


	/// <summary>
	/// IsManaged reads the same path again through its own stream before PEReader is asked for
	/// metadata. On any exception both the PEReader and the stream are disposed and the exception
	/// is rethrown, so no handle is left open.
	/// </summary>
	public FastAssemblyReader(string path)
	{
		_stream = File.OpenRead(path);
		try
		{
			_peReader = new PEReader(_stream);

			HasMetadata = IsManaged(path) && UtilCore.Try(() => _peReader.HasMetadata, false);

			if (HasMetadata)
				_reader = _peReader.GetMetadataReader();
		}
		catch
		{
			_peReader?.Dispose();
			_stream.Dispose();
			throw;
		}
	}

	public FastAssemblyReader(Stream stream, bool disposeStream)
	{
		_stream = stream;
		_disposeStream = disposeStream;
		_peReader = new PEReader(_stream, disposeStream ? PEStreamOptions.Default : PEStreamOptions.LeaveOpen);

		var isManaged = stream.CanSeek ? IsManaged(stream, true) : true;

		HasMetadata = IsManaged(stream, true) && UtilCore.Try(() => _peReader.HasMetadata, false);

		if (HasMetadata)
			_reader = _peReader.GetMetadataReader();
	}

	public Version GetVersion()
	{
		if (_reader != null)
			return _reader.GetAssemblyDefinition().Version;
		return null;
	}

	public AssemblyName [] GetReferences()
	{
		if (_reader != null)
			return _reader.AssemblyReferences
				.Select(arh => new { arh, ar = _reader.GetAssemblyReference(arh)})
				.Where(a => !a.ar.Name.IsNil)
				.Select(a => new { a, name = Literal(a.ar.Name) ?? ""})
				.Where(a => a.name.Length > 0)
				.Select(a => new
				{
					a.a,
					an = UtilCore.Try(() => new AssemblyName(
						a.name + ", Version=" + (a.a.ar.Version ?? new Version("0.0.0.0")) +
						", Culture=neutral" +
						", PublicKeyToken=" + (a.a.ar.PublicKeyOrToken.IsNil ? "null" : BitConverter.ToString(Literal(a.a.ar.PublicKeyOrToken)).Replace("-", "").ToLowerInvariant())),
						null
					)
				})
				.Where(a => a.an != null)
				.Select(a => a.an)
				.ToArray();

		return new AssemblyName[0];
	}

	/// <summary>
	/// Only types whose visibility is exactly Public count, so nested types are excluded; names
	/// starting with '&lt;' are skipped.
	/// </summary>
	public bool HasPublicTypes()
	{
		if (_reader != null)
			return _reader.TypeDefinitions
				.Select(t => _reader.GetTypeDefinition(t))
				.Where(t => (t.Attributes & TypeAttributes.VisibilityMask) == TypeAttributes.Public)
				.Where(t => !Literal(t.Name).StartsWith("<"))
				.Any();

		return false;
	}

	public IEnumerable<string> GetTypesWithAttribute(Func<string, bool> attributeNamePredicate, Func<TypeAttributes, bool> typeAttributesPredicate = null)
	{
		return GetTypes(typeAttributesPredicate)
			.Select(type => new { type, atts = type.GetCustomAttributes() })
			.Where(a => a.atts.Any(f => attributeNamePredicate(GetAttributeName(f))))
			.Select(a => FullName(a.type));
	}

	public IEnumerable<string> GetTypeNames(Func<TypeAttributes, bool> attributesPredicate = null) =>
		GetTypes(attributesPredicate).Select(FullName);

	/// <summary>
	/// NestedFamORAssem covers every visibility bit, so comparing to Public keeps top-level public
	/// types; empty namespaces and duplicates are dropped.
	/// </summary>
	public IEnumerable<string> GetNamespaces() =>
		GetTypes(atts => (atts & TypeAttributes.NestedFamORAssem) == TypeAttributes.Public)
			.Select(td => Literal(td.Namespace))
			.Where(ns => !string.IsNullOrEmpty(ns))
			.Distinct();

	public IEnumerable<string> GetSubtypesOf(string baseTypeName, Func<TypeAttributes, bool> attributesPredicate = null)
	{
		return GetTypes(attributesPredicate)
			.Where(td => IsSubtypeOf(td, baseTypeName))
			.Select(td => FullName(td));
	}



	IEnumerable<TypeDefinition> GetTypes(Func<TypeAttributes, bool> attributesPredicate = null)
	{
		if (_reader != null)
			return _reader.TypeDefinitions
				.Select(handle => _reader.GetTypeDefinition(handle))
				.Where(td => attributesPredicate == null || attributesPredicate(td.Attributes));

		return new TypeDefinition[0];
	}


	/// <summary>
	/// Recurses through base types defined in this assembly; a TypeReference ends the walk with a
	/// name comparison, and other handle kinds give false. Example: C derives from local B, and B
	/// from a reference to System.Object; asking C for System.Object checks B, then matches the
	/// reference.
	/// </summary>
	bool IsSubtypeOf(TypeDefinition type, string baseTypeName)
	{
		if (type.BaseType.IsNil)
			return false;
		else if (type.BaseType.Kind == HandleKind.TypeReference)
		{
			var tr = (TypeReferenceHandle)type.BaseType;
			var trdef = _reader.GetTypeReference(tr);
			return FullName(trdef) == baseTypeName;
		}
		else if (type.BaseType.Kind == HandleKind.TypeDefinition)
		{
			var td = (TypeDefinitionHandle)type.BaseType;
			var tddef = _reader.GetTypeDefinition(td);

			if (FullName(tddef) == baseTypeName)
				return true;

			return IsSubtypeOf(tddef, baseTypeName);
		}
		else
			return false;
	}


	public string GetTargetFramework() => GetStringAssemblyAttribute("System.Runtime.Versioning.TargetFrameworkAttribute");
	public string GetComImportName() => GetStringAssemblyAttribute("System.Runtime.InteropServices.ImportedFromTypeLibAttribute");


	/// <summary>
	/// Needs metadata, since _reader is read without a null check. Returns the string argument of
	/// the first assembly attribute with this full name, or null when none matches, the argument is
	/// not a single string, or the module is not an assembly.
	/// </summary>
	public string GetStringAssemblyAttribute(string name)
	{
		if (!_reader.IsAssembly) return null;

		try
		{
			var assemblyDefinition = _reader.GetAssemblyDefinition();

			foreach (var attHandle in assemblyDefinition.GetCustomAttributes())
			{
				var attr = _reader.GetCustomAttribute(attHandle);

				if (GetAttributeName(attr) == name)
					return GetStringAttributeValue(attr);
			}
		}
		catch (InvalidOperationException)
		{
			// Not assembly
		}

		return null;
	}

	/// <summary>
	/// Accepts only a one-parameter constructor that returns void and takes a string, then reads
	/// that string from the value blob after its 0x0001 prolog, following the ECMA-335 custom
	/// attribute layout.
	/// </summary>
	string GetStringAttributeValue(CustomAttribute attr)
	{
		var sigBlobHandle = attr.Constructor.Kind switch
		{
			HandleKind.MemberReference => _reader.GetMemberReference((MemberReferenceHandle)attr.Constructor).Signature,
			HandleKind.MethodDefinition => _reader.GetMethodDefinition((MethodDefinitionHandle)attr.Constructor).Signature,
			_ => default,
		};

		if (sigBlobHandle == default)
			return null;

		var sigReader = _reader.GetBlobReader(sigBlobHandle);
		var valReader = _reader.GetBlobReader(attr.Value);

		if (valReader.ReadUInt16() != 0x0001) return null;

		var signature = sigReader.ReadSignatureHeader();

		if (signature.Kind != SignatureKind.Method || signature.IsGeneric)
			return null;

		if (!sigReader.TryReadCompressedInteger(out int count) || count != 1)
			return null;

		if (sigReader.ReadSignatureTypeCode() != SignatureTypeCode.Void)
			return null;

		if (sigReader.ReadSignatureTypeCode() != SignatureTypeCode.String)
			return null;

		return valReader.ReadSerializedString();
	}

	string GetAttributeName(CustomAttributeHandle attrHandle)
	{
		var attr = _reader.GetCustomAttribute(attrHandle);
		return GetAttributeName(attr);
	}

	/// <summary>
	/// A MemberReference constructor must have a TypeReference parent, and a MethodDefinition uses
	/// its declaring type; other kinds give null.
	/// </summary>
	string GetAttributeName(CustomAttribute attr)
	{
		if (attr.Constructor.Kind == HandleKind.MemberReference)
		{
			var reference = _reader.GetMemberReference((MemberReferenceHandle)attr.Constructor);

			if (reference.Parent.Kind != HandleKind.TypeReference)
				return null;

			var trh = (TypeReferenceHandle)reference.Parent;
			var tr = _reader.GetTypeReference(trh);

			return FullName(tr);
		}
		else if (attr.Constructor.Kind == HandleKind.MethodDefinition)
		{
			var md = _reader.GetMethodDefinition((MethodDefinitionHandle)attr.Constructor);
			var tdh = md.GetDeclaringType();
			var td = _reader.GetTypeDefinition(tdh);

			return FullName(td);
		}

		return null;
	}

	#region Metadata helpers

	string FullName(TypeDefinition td) => FullName(Literal(td.Namespace), Literal(td.Name));
	string FullName(TypeReference tr) => FullName(Literal(tr.Namespace), Literal(tr.Name));

	/// <summary>
	/// "System" and "Object" give "System.Object"; a type with no namespace, such as a nested one,
	/// gives only its name.
	/// </summary>
	string FullName(string ns, string name)
	{
		if (!string.IsNullOrEmpty(ns))
			return ns + '.' + name;

		return name;
	}

	string Literal(StringHandle handle)
	{
		if (!handle.IsNil)
			return _reader.GetString(handle);
		return null;
	}

	Guid? Literal(GuidHandle handle)
	{
		if (!handle.IsNil)
			return _reader.GetGuid(handle);
		return null;
	}

	byte[] Literal(BlobHandle handle)
	{
		if (!handle.IsNil)
			return _reader.GetBlobBytes(handle);
		return null;
	}

	#endregion

	public void Dispose()
	{
		_peReader?.Dispose();
		if (_disposeStream)
			_stream?.Dispose();
	}


	/// <summary>
	/// True only for a file of at least 64 bytes that IsManaged rejects and that starts with MZ;
	/// without quickCheck, FileVersionInfo must also succeed, and an exception there gives false.
	/// </summary>
	public static bool IsNativeWindows(string fileName, bool quickCheck)
	{
		using (Profiler.LogFileOpen(fileName))
		{
			using var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);

			if (stream.Length < 64) return false;

			// The position is restored to 0, so the MZ read starts at the first byte.
			if (IsManaged(stream, true)) return false;

			// Check for MZ header.

			var br = new BinaryReader(stream);
			var bytes = br.ReadBytes(2);

			if (bytes [0] != 'M' || bytes [1] != 'Z') return false;

			if (quickCheck) return true;

			// Is windows binary, check version

			return UtilCore.Try(() => FileVersionInfo.GetVersionInfo(fileName) != null, false);
		}
	}

	public static bool IsManaged(string fileName)
	{
		using (Profiler.LogFileOpen(fileName))
		{
			using Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);

			return IsManaged(stream, false);
		}
	}

	/// <summary>
	/// Reads the PE header offset at 0x3c, checks the PE signature, then reads the optional header
	/// magic; a nonzero CLI header RVA means the file is managed.
	/// </summary>
	static bool IsManaged(Stream stream, bool restoreStreamPosition)
	{
		if (stream.Length < 64) return false;

		var pos = stream.Position;

		try
		{
			stream.Position = 0x3c;

			var shr = new BinaryReader(stream);

			var rvaExeHeader = shr.ReadUInt32();

			if (rvaExeHeader == 0)
				rvaExeHeader = 0x80;

			// Keeps later reads inside the file: a 1000-byte file rejects any offset above 744.
			if (rvaExeHeader > stream.Length - 0x100)
				return false;

			stream.Position = rvaExeHeader;

			var exehdr = shr.ReadUInt32();

			if (exehdr != 0x00004550)
				return false;

			// Skips the 20-byte COFF header to reach the optional header magic.
			stream.Position = stream.Position + 20;

			var subsys = shr.ReadUInt16();

			switch (subsys)
			{
				// 0x10b is PE32 and 0x20b is PE32+. The CLI directory entry follows 4 signature
				// bytes, the 20-byte COFF header, 96 or 112 optional header bytes and 14
				// eight-byte entries: 4+20+96+112 = 232 = 0xe8, or 248 = 0xf8.
				case 0x10b:
				case 0x20b:
					ushort cliHeaderRvaPosition = (ushort)(rvaExeHeader +
													(subsys == 0x10b
														? 0xe8
														: 0xf8));

					stream.Position = cliHeaderRvaPosition;

					var rvaCliHeader = shr.ReadUInt32();

					return rvaCliHeader != 0;
			}

			return false;
		}
		finally
		{
			if (restoreStreamPosition)
				stream.Position = pos;
		}
	}
}
