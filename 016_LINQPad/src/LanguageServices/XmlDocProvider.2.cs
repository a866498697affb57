/*
 * Supplies XML documentation text for Roslyn symbols from one documentation .xml file, caching
 * providers per path through weak references so that a path yields the same instance while one is
 * still referenced. A lookup hashes the member ID into a Guid and finds the byte offset of its
 * member element in an index. It then reads just that fragment from disk. The index is built by
 * scanning the raw file bytes and is rebuilt whenever the file's last write time changes, all
 * under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;

namespace LINQPad.LanguageServices
{
	internal class XmlDocProvider : DocumentationProvider
	{
		readonly object _locker = new object();
		readonly SHA1 _hasher = SHA1.Create();

		public readonly string Path;
		Dictionary<Guid,int>? _dict;
		DateTime _lastWriteTime;

		public static XmlDocProvider? Get (string dllPath, string runtimeVersion)
		  => Get (FrameworkResolver.GetBest (runtimeVersion).FindDocumentationFile (dllPath));

		public static XmlDocProvider? Get (string? xmlPath)
		{
			if (xmlPath == null) return null;

			lock (_providers)
			{
				// Path keys ignore case; if the weak target has been collected, a new provider
				// replaces the stale entry.
				if (_providers.TryGetValue (xmlPath, out var weak) && weak.TryGetTarget (out var provider))
					return provider;

				provider = new XmlDocProvider (xmlPath);

				_providers[xmlPath] = new WeakReference<XmlDocProvider> (provider);
				
				return provider;
			}
		}
		
		static readonly Dictionary<string, WeakReference<XmlDocProvider>> _providers =
			new Dictionary<string, WeakReference<XmlDocProvider>> (StringComparer.OrdinalIgnoreCase);

		XmlDocProvider (string path) => Path = path;
		
		/// <summary>
		/// Equality compares Path with the default case-sensitive string comparison, while the
		/// cache keys ignore case.
		/// </summary>
		public override bool Equals (object? other)
		  => other is XmlDocProvider p && p.Path == Path;

		public override int GetHashCode ()
		  => Path.GetHashCode ();

		public string GetDoc (string id)
		  => GetDocumentationForSymbol (id, System.Globalization.CultureInfo.CurrentCulture, default);
		  
		protected override string? GetDocumentationForSymbol (string documentationMemberID,
			System.Globalization.CultureInfo preferredCulture, CancellationToken cancellationToken = default)
		{
			return GetDocFromThisFile (documentationMemberID, cancellationToken);
		}

		string? GetDocFromThisFile (string documentationMemberID, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested ();

			// The key is the first 16 bytes of the SHA1 of the UTF-8 ID, derived the same way
			// GetDict derives its keys, so lookups match the index.
			var guid = new Guid (SHA1.HashData (System.Text.Encoding.UTF8.GetBytes (documentationMemberID)).Take (16).ToArray ());

			// _hasher is used only by GetDict, which runs under this lock, so the SHA1 instance is
			// never used by two threads at once.
			lock (_locker)
			{
				// A missing file or an unknown ID yields an empty string, not null.
				if (CheckDict () == false) return "";
				if (!_dict!.TryGetValue (guid, out int offset)) return "";

				try
				{
					// "member" elements are fragments:
					using var fs   = File.OpenRead (Path);
					// The stored offset is the '<' of the member element, so the fragment reader
					// starts on that element and ReadFrom returns it whole.
					fs.Position = offset;
					var x = XmlReader.Create (fs, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
					x.MoveToContent();
					return XNode.ReadFrom(x).ToString();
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
			
			// The index is built on first use and rebuilt after any change to the file's
			// timestamp, so offsets are never read against a rewritten file.
			if (_dict == null || fi.LastWriteTimeUtc != _lastWriteTime)
			{
				_dict = GetDict (Path);
				_lastWriteTime = fi.LastWriteTimeUtc;
			}
			
			return true;
		}
		
		Dictionary<Guid,int> GetDict (string path)
		{
			var d = new Dictionary<Guid,int>();

			var content    = Retry.ReadAllBytes (path);
			var length     = content.Length;
			var contentMem = new MemoryStream (content);

			// The loop stops 20 bytes before the end, so the fast path's checks up to i + 13 stay
			// within the array.
			for (int i = 0; i < length - 20; i++)
			{
				// <member name= 
				const int preambleLength = 14;

				// Raw bytes are compared with ASCII characters, and "<member" must be followed by
				// a whitespace byte.
				if (   content[i + 0] != '<' || content[i + 1]  != 'm' || content[i + 2]  != 'e' || content[i +  3]  != 'm'
				    || content[i +4] != 'b' || content[i + 5]  != 'e' || content[i + 6]  != 'r' || char.IsWhiteSpace((char) content[i + 7]) == false)
					continue;

				// <member name="
				if (   content[i +  8] == 'n' && content[i +  9]  == 'a' && content[i + 10]  == 'm' && content[i + 11]  == 'e' && content[i + 12]  == '=' && content[i + 13] == '"')
				{
					var startIndex = i + preambleLength;
					var endIndex   = startIndex;

					while (content[endIndex] != '"')
						if (++endIndex >= length - 1) break; // bad file

					// For example, for <member name="T:Foo"> at i = 0, startIndex is 14 and
					// endIndex stops on the quote at 19, so len is 5 and id is "T:Foo".
					var len = endIndex - i - preambleLength;
					var id  = System.Text.Encoding.UTF8.GetString (content, i + preambleLength, len);
					
					var guid = new Guid (_hasher.ComputeHash (System.Text.Encoding.UTF8.GetBytes (id)).Take (16).ToArray ());
					d[guid] = i;

					// Resume the scan after the closing quote.
					i = endIndex + 1;
				}
				else // slower XmlReader method
				{
					// Other layouts, such as extra spaces or single quotes, are parsed with
					// XmlReader starting at offset i.
					try
					{
						contentMem.Position = i;
						var xr = XmlReader.Create (contentMem, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });

						xr.Read ();
						var n = xr.GetAttribute ("name");

						if (n != null)
						{
							var guid = new Guid (_hasher.ComputeHash (System.Text.Encoding.UTF8.GetBytes (n)).Take (16).ToArray ());

							d[guid] = i;

							i += 7 + n.Length;
						}
					}
					catch
					{
						// If parsing fails, skip ahead 8 bytes, plus the loop's own increment.
						i += preambleLength - 6; // continue search
					}
				}
			}
			
			return d;
		}
	}
}
