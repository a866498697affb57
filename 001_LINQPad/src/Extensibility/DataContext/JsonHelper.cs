using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace LINQPad.Extensibility.DataContext
{
	/// <summary>
	/// JSON helpers for drivers (e.g. reading connection strings out of an appsettings.json file).
	/// </summary>
	public static class JsonHelper
	{
		/// <summary>
		/// Converts a JSON document to XML under a root element of the given name: each property becomes a
		/// child element named after its key (encoded where the key is no valid XML name), arrays repeat the
		/// element once per item, and scalars become the element's text.
		/// </summary>
		public static XDocument DeserializeXNode (string json, string deserializeRootElementName)
		{
			using var doc = JsonDocument.Parse (json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
			var root = new XElement (XmlConvert.EncodeLocalName (deserializeRootElementName));
			AddContent (root, doc.RootElement);
			return new XDocument (root);
		}

		static void AddContent (XElement parent, JsonElement value)
		{
			switch (value.ValueKind)
			{
				case JsonValueKind.Object:
					foreach (var prop in value.EnumerateObject ())
					{
						string name = XmlConvert.EncodeLocalName (prop.Name);
						if (prop.Value.ValueKind == JsonValueKind.Array)
							foreach (var item in prop.Value.EnumerateArray ())
							{
								var itemElement = new XElement (name);
								AddContent (itemElement, item);
								parent.Add (itemElement);
							}
						else
						{
							var child = new XElement (name);
							AddContent (child, prop.Value);
							parent.Add (child);
						}
					}
					break;
				case JsonValueKind.Array:
					foreach (var item in value.EnumerateArray ())
					{
						var itemElement = new XElement (parent.Name);
						AddContent (itemElement, item);
						parent.Add (itemElement);
					}
					break;
				case JsonValueKind.String:
					parent.Value = value.GetString ();
					break;
				case JsonValueKind.Null:
				case JsonValueKind.Undefined:
					break;
				default:
					parent.Value = value.GetRawText ();
					break;
			}
		}

		/// <summary>
		/// The text of a System.Text.Json JsonDocument, indented. The document is taken as object because it
		/// can come from another copy of System.Text.Json (the query's own); its raw text is read through
		/// reflection and written out again.
		/// </summary>
		public static string FormatJsonDocument (object jsonDocument)
		{
			if (jsonDocument == null) return null;
			var root = jsonDocument.GetType ().GetProperty ("RootElement").GetValue (jsonDocument);
			var rawText = (string)root.GetType ().GetMethod ("GetRawText", Type.EmptyTypes).Invoke (root, null);

			using var doc = JsonDocument.Parse (rawText);
			using var stream = new MemoryStream ();
			using (var writer = new Utf8JsonWriter (stream, new JsonWriterOptions { Indented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
				doc.WriteTo (writer);
			return System.Text.Encoding.UTF8.GetString (stream.ToArray ());
		}
	}
}
