/*
 * Reads a file's PE headers and ECMA-335 metadata without loading it as code, to answer questions
 * such as which assemblies it references, which types it defines or derives from a given base, and
 * which string-valued assembly attributes it carries. A constructor first checks the headers
 * itself through IsManaged, and only then asks PEReader for the MetadataReader that the query
 * methods read. When there is no metadata, the type and reference queries return null, false or
 * empty results. The static helpers open, query and dispose in one call. Type queries are lazy, so
 * they must be enumerated before Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Reflection.Metadata.Ecma335;

namespace LINQPad.Reflection
{
	class FastAssemblyReader : IDisposable
	{
		Stream _stream;
		PEReader _peReader;
		MetadataReader _reader;
		bool _disposeStream;

		public readonly bool HasMetadata;

		public static AssemblyName [] GetReferences (string path)
		{
			using (var reader = new FastAssemblyReader (path))
				return reader.GetReferences ();
		}

		public static string GetTargetFramework (string path)
		{
			using (var reader = new FastAssemblyReader (path))
				return reader.HasMetadata ? reader.GetTargetFramework () : null;
		}

		public static bool HasComTypes (string path)
		{
			// Any failure to open or read the file counts as having no COM types; a null reader is
			// allowed in a using statement.
			using (var reader = Util.Try (() => new FastAssemblyReader (path), (FastAssemblyReader)null))
				return reader != null && reader.HasMetadata && !string.IsNullOrEmpty (reader.GetComImportName ());
		}

		public FastAssemblyReader (string path)
		{
			// Here PEReader gets default options and so owns the file stream; disposing it closes
			// the file, which is why _disposeStream stays false for this constructor.
			_stream		= File.OpenRead (path);
			try
			{
				_peReader	= new PEReader (_stream);

				// IsManaged opens the file a second time, and an exception from HasMetadata counts
				// as no metadata.
				HasMetadata = IsManaged (path) && Util.Try (() => _peReader.HasMetadata, false);

				if (HasMetadata)
					_reader = _peReader.GetMetadataReader ();
			}
			catch
			{
				// If any step throws, the reader and file are released before rethrowing, since
				// the caller never gets an instance to dispose.
				_peReader?.Dispose ();
				_stream.Dispose ();
				throw;
			}
		}
		
		public FastAssemblyReader (Stream stream, bool disposeStream)
		{
			_stream = stream;
			_disposeStream = disposeStream;
			// With disposeStream false, the caller's stream stays open after Dispose.
			_peReader = new PEReader (_stream, disposeStream ? PEStreamOptions.Default : PEStreamOptions.LeaveOpen);

			var managed = stream.CanSeek ? IsManaged (stream, true) : true;

			// IsManaged needs a seekable stream and puts its position back afterwards.
			HasMetadata = IsManaged (stream, true) && Util.Try (() => _peReader.HasMetadata, false);

			if (HasMetadata)
				_reader = _peReader.GetMetadataReader ();
		}

		public Version GetVersion ()
		{
			if (_reader == null)
				return null;

			return _reader.GetAssemblyDefinition ().Version;
		}

		public AssemblyName [] GetReferences ()
		{
			return
				_reader?.AssemblyReferences
					.Select (arh => new { arh, ar = _reader.GetAssemblyReference (arh) })
					.Where (a => !a.ar.Name.IsNil)
					.Select (a => new { a, name = Literal (a.ar.Name) ?? "" })
					.Where (a => a.name.Length > 0)
					.Select (a => new
						{
						a,
						an = Util.Try (() => 
							new AssemblyName (a.name + ", Version=" + (a.a.ar.Version ?? new Version ("0.0.0.0")) + ", Culture=neutral, PublicKeyToken=" + (a.a.ar.PublicKeyOrToken.IsNil ? "null" : BitConverter.ToString (Literal (a.a.ar.PublicKeyOrToken)).Replace ("-", "").ToLowerInvariant()))
							, (AssemblyName)null)
						})
					.Where (a => a.an != null)
					.Select (a => a.an)
					.ToArray () ?? Array.Empty<AssemblyName> ();
		}

		public bool HasPublicTypes ()
		{
			// Matches only top-level public types, because nested public types have a different
			// visibility value, and skips names beginning with '<'.
			return _reader?.TypeDefinitions.Select (t => _reader.GetTypeDefinition (t)).Where (t => (t.Attributes & TypeAttributes.VisibilityMask) == TypeAttributes.Public).Where (t => !Literal (t.Name).StartsWith ("<")).Any () ?? false;
		}

		public IEnumerable<string> GetTypesWithAttribute (Func<string, bool> attributeNamePredicate, Func<TypeAttributes, bool> typeAttributesPredicate = null)
		{
			// Each custom attribute is named through GetAttributeName, so the predicate can
			// receive null when the attribute's type cannot be resolved to a name.
			return
				GetTypes (typeAttributesPredicate)
					.Select (type => new { type, atts = type.GetCustomAttributes () })
					.Where (a => a.atts.Any (f => attributeNamePredicate (GetAttributeName (f))))
					.Select (a => FullName (a.type))
					;
		}

		public IEnumerable<string> GetTypeNames (Func<TypeAttributes, bool> attributesPredicate = null)
		{
			return GetTypes (attributesPredicate).Select (FullName);
		}

		public IEnumerable<string> GetSubtypesOf (string baseTypeName, Func<TypeAttributes, bool> attributesPredicate = null)
		{
			return
				GetTypes (attributesPredicate)
					.Where (td => IsSubtypeOf (td, baseTypeName))
					.Select (td => FullName (td));
		}

		/// <summary>
		/// Handles are resolved only as the caller enumerates, so the reader must not be disposed
		/// before then; a null predicate keeps every type.
		/// </summary>
		IEnumerable <TypeDefinition> GetTypes (Func<TypeAttributes, bool> attributesPredicate = null)
		{
			if (_reader != null)
				return
					_reader.TypeDefinitions.Select (handle => _reader.GetTypeDefinition (handle))
						.Where (td => attributesPredicate == null || attributesPredicate (td.Attributes));
			
			return Array.Empty<TypeDefinition> ();
		}

		/// <summary>
		/// Walks the base chain while the bases are defined in this module. A base referenced from
		/// another assembly is matched by full name only and ends the walk, and any other base
		/// kind, such as a generic instantiation, gives false. Example: for C : B : A, all defined
		/// here, with A deriving from a referenced System.Object, the target "A" matches on the
		/// second step and "System.Object" on the third.
		/// </summary>
		bool IsSubtypeOf (TypeDefinition type, string baseTypeName)
		{
			if (type.BaseType.IsNil)
				return false;

			if (type.BaseType.Kind == HandleKind.TypeReference)
			{
				var baseTypeRef = (TypeReferenceHandle) type.BaseType;
				var baseTypeReal = _reader.GetTypeReference (baseTypeRef);

				return FullName (baseTypeReal) == baseTypeName;
			}
			
			if (type.BaseType.Kind == HandleKind.TypeDefinition)
			{
				var baseTypeRef = (TypeDefinitionHandle) type.BaseType;
				var baseTypeReal = _reader.GetTypeDefinition (baseTypeRef);

				if (FullName (baseTypeReal) == baseTypeName)
					return true;

				return IsSubtypeOf (baseTypeReal, baseTypeName);
			}

			return false;
		}

		public string GetTargetFramework ()
		{
			return GetStringAssemblyAttribute (typeof (System.Runtime.Versioning.TargetFrameworkAttribute).FullName);
		}

		public string GetComImportName ()
		{
			return GetStringAssemblyAttribute (typeof (System.Runtime.InteropServices.ImportedFromTypeLibAttribute).FullName);
		}

		/// <summary>
		/// Returns the string argument of the first assembly-level attribute whose full type name
		/// equals name. It returns null when no attribute matches, when the matching attribute's
		/// constructor does not take a single string, or when the module is not an assembly.
		/// </summary>
		public string GetStringAssemblyAttribute (string name)
		{
			if (!_reader.IsAssembly)
				return null;

			try
				{
				var asm = _reader.GetAssemblyDefinition ();

				foreach (var attrHandle in asm.GetCustomAttributes ())
					{
					var attr = _reader.GetCustomAttribute (attrHandle);

					if (GetAttributeName (attr) == name)
						return GetStringAttributeValue (attr);
					}
				}
			catch (InvalidOperationException) // not an assembly
				{}

			return null;
		}

		string GetStringAttributeValue(CustomAttribute attr)
		{
			var typeHandle = attr.Constructor;

			// The constructor's signature comes from a member reference when the attribute type
			// lives in another assembly, or from a method definition when it is defined in this
			// module.
			var signature =
				typeHandle.Kind == HandleKind.MemberReference
					? _reader.GetMemberReference ((MemberReferenceHandle)typeHandle).Signature
					: typeHandle.Kind == HandleKind.MethodDefinition
						? _reader.GetMethodDefinition ((MethodDefinitionHandle)typeHandle).Signature
						: default(BlobHandle);

			if (signature == default(BlobHandle))
				return null;

			var signatureReader		= _reader.GetBlobReader (signature);
			var valueReader			= _reader.GetBlobReader (attr.Value);

			// Attribute value blobs must start with the 0x0001 prolog that ECMA-335 requires; any
			// other value is not read.
			if (valueReader.ReadUInt16() != 0x0001)
				return null;
			
			var header = signatureReader.ReadSignatureHeader ();
			
			// Accepts only a non-generic method signature with exactly one parameter, a void
			// return and a string parameter, so that the first fixed argument in the value blob is
			// that string.
			if (header.Kind != SignatureKind.Method || header.IsGeneric)
				return null;
			
			if (!signatureReader.TryReadCompressedInteger (out var paramCount) || paramCount != 1)
				return null;
			
			if (signatureReader.ReadSignatureTypeCode () != SignatureTypeCode.Void)
				return null;

			if (signatureReader.ReadSignatureTypeCode () != SignatureTypeCode.String )
				return null;
			
			return valueReader.ReadSerializedString ();
		}

		string GetAttributeName (CustomAttributeHandle attrHandle)
		{
			var attr = _reader.GetCustomAttribute (attrHandle);
			return GetAttributeName (attr);
		}

		string GetAttributeName (CustomAttribute attr)
		{
			var attrType = attr.Constructor;
			
			// A member reference names its declaring type through Parent; only a TypeReference
			// parent is resolved, and any other parent kind gives null.
			if (attrType.Kind == HandleKind.MemberReference)
				{
				var containerType = _reader.GetMemberReference ((MemberReferenceHandle)attrType).Parent;

				if (containerType.Kind != HandleKind.TypeReference)
					return null;

				var attrName = _reader.GetTypeReference ((TypeReferenceHandle)containerType);

				return FullName (attrName);
				}
			
			if (attrType.Kind == HandleKind.MethodDefinition)
				{
				var def = _reader.GetMethodDefinition ((MethodDefinitionHandle)attrType);
				var attrName = _reader.GetTypeDefinition (def.GetDeclaringType ());

				return FullName (attrName);
				}

			return null;
		}

		string FullName (TypeDefinition td)
		{
			return FullName (Literal (td.Namespace), Literal (td.Name));
		}

		string FullName (TypeReference tr)
		{
			return FullName (Literal(tr.Namespace), Literal(tr.Name));
		}

		string FullName (string ns, string name)
		{
			// Example: namespace "System" with name "Object" gives "System.Object"; a null or
			// empty namespace gives the bare name.
			return !string.IsNullOrEmpty (ns) ? ns + "." + name : name;
		}

		string Literal (StringHandle handle)
		{
			// The Literal overloads map nil handles to null instead of reading the metadata heaps.
			return !handle.IsNil ? _reader.GetString (handle) : (string)null;
		}

		Guid? Literal (GuidHandle handle)
		{
			return !handle.IsNil ? _reader.GetGuid (handle) : (Guid?) null;
		}

		byte [] Literal (BlobHandle handle)
		{
			return !handle.IsNil ? _reader.GetBlobBytes (handle) : null;
		}

		public void Dispose ()
		{
			_peReader?.Dispose ();
			if (_disposeStream)
				_stream?.Dispose ();
		}

		public static bool IsManaged (string fileName)
		{
			using (Stream stream = new FileStream (fileName, FileMode.Open, FileAccess.Read))
				return IsManaged (stream, false);
		}

		/// <summary>
		/// Checks the headers by hand. It reads the header offset stored at byte 60 (zero is taken
		/// as 128) and rejects it unless at least 256 bytes follow. It then requires the fixed
		/// signature at that offset and accepts one of two values 24 bytes past it. That value
		/// chooses whether a four-byte field at 232 or 248 bytes past the offset is read, and a
		/// nonzero field means managed. Example: offset 128 with value 267 reads bytes 360 to 363.
		/// </summary>
		static bool IsManaged (Stream stream, bool restoreStreamPosition)
		{
			if (stream.Length < 64L)
				return false;
			
			long position	= stream.Position;
			
			try
				{
				stream.Position = 60L;
				var reader = new BinaryReader(stream);
				uint num = reader.ReadUInt32();
				if (num == 0U)
					num = 128U;
				if ((long) num > stream.Length - 256L)
					return false;
				stream.Position = (long) num;
				if (reader.ReadUInt32() != 17744U)
					return false;
				stream.Position += 20L;
				ushort num2 = reader.ReadUInt16();
				if (num2 != 267 && num2 != 523)
					return false;
				ushort num3 = (ushort) ((uint) num + (uint) ((int) num2 == 267 ? 232 : 248));
				stream.Position = (long) ((uint) num3);
				return reader.ReadUInt32() != 0U;
				}
			finally
				{
				// The position is restored even when a check returns early or throws.
				if (restoreStreamPosition)
					stream.Position = position;
				}
		}
	}
}
