/*
 * Loads an events.jsonl file into memory as one cloned JSON element per non-blank line. It offers
 * lookups by event type and a structural check that every event has the required fields, a unique
 * id and a parent that appeared earlier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LINQPad.Copilot;

class ParsedSessionEvents
{
	public IReadOnlyList<JsonElement> All {get;}

	public ParsedSessionEvents (string path)
	{
		// Clone detaches each element from its JsonDocument so it stays usable after the document
		// goes away.
		All = File.ReadAllLines (path)
		          .Where (l => ! string.IsNullOrWhiteSpace (l))
		          .Select (l => JsonDocument.Parse (l).RootElement.Clone())
		          .ToList();
	}

	public IEnumerable<JsonElement> OfType (string type) => All.Where (e => e.GetProperty ("type").GetString() == type);

	public static string? TypeOf (JsonElement e)   => e.GetProperty ("type").GetString();
	public static string IdOf (JsonElement e)      => e.GetProperty ("id").GetString()!;

	public static string? ParentOf (JsonElement e) =>
		e.TryGetProperty ("parentId", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
	public static JsonElement DataOf (JsonElement e) => e.GetProperty ("data");

	public List<string> ValidateStructure()
	{
		var problems = new List<string>();
		var seenIds = new HashSet<string>();

		for (int i = 0; i < All.Count; i++)
		{
			var node = All[i];

			foreach (var required in new[] { "type", "id", "timestamp" })
				if (! node.TryGetProperty (required, out _))
					problems.Add ($"Event {i} missing '{required}'");

			var id = node.TryGetProperty ("id", out var idProp) ? idProp.GetString() : null;

			if (id != null && ! seenIds.Add (id))
				problems.Add ($"Duplicate event id at index {i}");

			var parentId = ParentOf (node);

			// Only the first event may lack a parent; every later one must name an id already
			// seen, so parents always precede children.
			if (i == 0)
			{ if (parentId != null) problems.Add ("First event must have null parentId"); }
			else if (parentId == null || ! seenIds.Contains (parentId))
				problems.Add ($"Event {i} ({TypeOf (node)}) has invalid parentId");
		}

		return problems;
	}
}
