/*
 * Serves XML documentation for symbols from one .xml doc file, looked up by documentation member
 * ID. On first use, and again whenever the file's write time changes, GetDict scans the raw bytes
 * for member elements and maps a hash of each name attribute to its byte offset. A lookup hashes
 * the requested ID the same way, seeks to that offset and reads only that element. Instances are
 * shared per path through a weak-reference cache, and each instance locks around its index and its
 * reads.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;

namespace LINQPad.LanguageServices;

class XmlDocProvider : DocumentationProvider
{
	public readonly string Path;
	/// <summary>
	/// SHA1 instances aren't thread-safe, so each thread gets its own, created lazily by Hasher.
	/// </summary>
	[ThreadStatic]
	static SHA1 _hasher;
	
	/// <summary>
	/// Path keys compare case-insensitively. Entries hold weak references, so unused providers can
	/// be collected, and a dead entry is replaced on the next Get.
	/// </summary>
	static readonly Dictionary<string, WeakReference<XmlDocProvider>> _providers =
		new (StringComparer.OrdinalIgnoreCase);

	Dictionary<Guid, int> _dict;
	DateTime _lastWriteTime;

	public static XmlDocProvider Get (string dllPath, string runtimeVersion) =>
		Get (FrameworkResolver.GetBest (runtimeVersion).FindDocumentationFile (dllPath));

	public static XmlDocProvider Get (string? xmlPath)
	{
		// When no documentation file was found, the caller gets a null provider rather than an
		// exception.
		if (xmlPath == null) return null;

		lock (_providers)
		{
			if (_providers.TryGetValue (xmlPath, out var r) && r.TryGetTarget (out var xdp))
				return xdp;

			xdp = new (xmlPath);
			
			_providers[xmlPath] = new WeakReference<XmlDocProvider>(xdp);
			
			return xdp;
		}
	}
	
	static SHA1 Hasher => _hasher ??= SHA1.Create();

	readonly object _locker = new ();

	XmlDocProvider (string path)
	{
		Path = path;
	}

	public override bool Equals (object other) => other is XmlDocProvider xdp && xdp.Path == Path;

	public override int GetHashCode () => Path.GetHashCode ();

	public string GetDoc (string id) => 
		GetDocumentationForSymbol (id, System.Globalization.CultureInfo.CurrentCulture);

	protected override string GetDocumentationForSymbol (
		string documentationMemberID,
		System.Globalization.CultureInfo preferredCulture, 
		CancellationToken cancellationToken = default) =>
		
		GetDocFromThisFile (documentationMemberID, cancellationToken);

	string GetDocFromThisFile (string documentationMemberID,
		CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested ();

		// We need a unique key for a given xnode, but MD5 can collide.
		// To be safe, we take the SHA-1 hash, then truncate to 16 bytes to get a Guid.

		var hash = Hasher.ComputeHash (Encoding.UTF8.GetBytes (documentationMemberID));

		// A SHA-1 hash is 20 bytes. Its first 16 form the Guid key, which matches how GetDict
		// builds its keys.
		var key = new Guid (hash.Take (16).ToArray());
		
		lock (_locker)
		{
			// Returns an empty string when the file is gone, the ID isn't indexed or reading
			// fails. The culture argument plays no part in the lookup.
			if (!CheckDict()) return "";

			if (!_dict.TryGetValue (key, out var pos))
				return "";

			try
			{
				using var fs = File.OpenRead (Path);

				// The stored offset points at the '<' of the member element, so a fragment-mode
				// reader starts on that element and ReadFrom returns it whole as XML text.
				fs.Position = pos;
				
				var reader = XmlReader.Create (fs, new XmlReaderSettings
				{
					ConformanceLevel = ConformanceLevel.Fragment
				});

				reader.MoveToContent();

				return XNode.ReadFrom (reader).ToString();
			}
			catch
			{
				return "";
			}
		}
	}

	bool CheckDict ()
	{
		var fi = new FileInfo (Path);
		if (!fi.Exists) return false;

		// Rebuilds the index whenever the file's write time differs from the one recorded at the
		// last build.
		if (_dict == null || fi.LastWriteTimeUtc != _lastWriteTime)
		{
			_dict = GetDict (Path);
			_lastWriteTime = fi.LastWriteTimeUtc;
		}
		
		return true;
	}

	Dictionary<Guid, int> GetDict(string path)
	{
		var dict = new Dictionary<Guid, int>();

		var bytes = Retry.ReadAllBytes (path);
		
		var ms = new MemoryStream (bytes);

		// Stopping 20 bytes short keeps the fixed-offset checks, which reach up to i+13, inside
		// the array.
		for (int i = 0; i < bytes.Length - 20; i++)
		{
			// <membe[n/r] name="X">
			if (bytes[i]   == '<' && 
			    bytes[i+1] == 'm' && 
			    bytes[i+2] == 'e' && 
			    bytes[i+3] == 'm' && 
			    bytes[i+4] == 'b' && 
			    bytes[i+5] == 'e' && 
			    bytes[i+6] == 'r' && 
			    char.IsWhiteSpace ((char) bytes[i+7]))
			{
				// Fast path for name= directly after one whitespace character. For example,
				// <member name="T:Foo"> at offset 100 has the ID at bytes 114 to 118 and the
				// closing quote at 119, so the hash of T:Foo maps to 100 and scanning resumes at
				// 121. The raw attribute bytes are hashed without XML unescaping.
				if (bytes[i+8] == 'n' &&
				    bytes[i+9] == 'a' &&
				    bytes[i+10] == 'm' &&
				    bytes[i+11] == 'e' &&
				    bytes[i+12] == '=' &&
				    bytes[i+13] == '"')
				{
					var j = i + 14;

					while (bytes[j] != '"')
					{
						if (j >= bytes.Length -1) break;
						j++;
					}

					var doc = System.Text.Encoding.UTF8.GetString (bytes, i + 14, j - i - 14);

					var hash = Hasher.ComputeHash(System.Text.Encoding.UTF8.GetBytes (doc));

					var key = new Guid(hash.Take (16).ToArray());
					// A repeated ID overwrites the earlier offset, so the last occurrence wins.
					dict[key] = i;
					
					i = j + 1;
				}
				else
				{
					// Slow but guaranteed:
					try
					{
						// Other layouts, such as extra whitespace or attributes before name, go
						// through an XmlReader started at this offset. A failure skips past
						// '<member' and the whitespace after it.
						ms.Position = i;
						var xr = XmlReader.Create (ms, new XmlReaderSettings {ConformanceLevel = ConformanceLevel.Fragment});
						xr.Read (); // get element interior
						var name = xr.GetAttribute ("name");
						
						if (name != null)
						{
							var h = new Guid (Hasher.ComputeHash(System.Text.Encoding.UTF8.GetBytes (name)).Take (16).ToArray());
							
							dict[h] = i;
						
							i += 7 + name.Length;
						}
					}
					catch
					{
						i += 8;
					}
				}
			}
		}

		return dict;
	}
}
