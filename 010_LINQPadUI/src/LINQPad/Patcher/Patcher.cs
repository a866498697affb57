namespace LINQPad.Patcher;

/// <summary>
/// Applies a unified diff, as a model writes it, to a text. The line numbers of the @@ headers are only a hint (models
/// get them wrong): each hunk is found by its context and removed lines, exactly if it can be, else with fuzz (1:
/// trailing spaces ignored, 2: all spaces ignored, 3: also up to two context lines dropped at either end). A hunk that
/// is found nowhere, or only where an earlier hunk changed the text, is reported as an error with a note that tells
/// how to mend it; the other hunks still apply.
/// </summary>
public static class Patcher
{
	const int MaxFuzz = 3;

	/// <param name="diff">The unified diff (with or without ---/+++ file headers).</param>
	/// <param name="source">The text that the edits apply to.</param>
	/// <param name="anchoringSource">The text that the diff was written against: where a hunk matches it, the match in
	/// source that lies nearest is taken.</param>
	public static PatchOutput Apply (string diff, string source, string anchoringSource)
	{
		source ??= "";
		return new PatchOutput (Parse (diff ?? "").Select (f => ApplyFile (f.Key, f.Hunks, source, anchoringSource ?? source)).ToArray());
	}

	static List<(string Key, List<Hunk> Hunks)> Parse (string diff)
	{
		var files = new List<(string Key, List<Hunk> Hunks)>();
		List<Hunk> hunks = null;
		Hunk hunk = null;
		var lines = SplitLines (diff);

		for (int i = 0; i < lines.Length; i++)
		{
			var line = lines[i];
			if (line.StartsWith ("--- ") && i + 1 < lines.Length && lines[i + 1].StartsWith ("+++ "))
			{
				var path = lines[i + 1][4..].Trim();
				files.Add ((path.StartsWith ("b/") ? path[2..] : path, hunks = new()));
				hunk = null;
				i++;
			}
			else if (line.StartsWith ("@@"))
			{
				if (hunks == null) files.Add (("", hunks = new()));
				var m = Regex.Match (line, @"^@@+\s*-(\d+)");
				hunks.Add (hunk = new Hunk { DiffLocation = new (i, 1), HeaderLine = m.Success ? Math.Max (0, int.Parse (m.Groups[1].Value) - 1) : null });
			}
			else if (line.StartsWith ("diff ") || line.StartsWith ("index ") || line.StartsWith ("***"))
				hunk = null;
			else if (line.StartsWith ('\\'))
				continue;   // "\ No newline at end of file"
			else
			{
				// Lines before any @@ header make up one hunk (a diff written without headers).
				if (hunk == null)
				{
					if (hunks != null && hunks.Count > 0 || !(line.StartsWith ('+') || line.StartsWith ('-'))) continue;
					if (hunks == null) files.Add (("", hunks = new()));
					hunks.Add (hunk = new Hunk { DiffLocation = new (i, 0) });
				}
				// A line without a prefix is context whose leading space the writer left out.
				hunk.Lines.Add (line.Length > 0 && line[0] is ' ' or '-' or '+' ? line : " " + line);
				hunk.DiffLocation = hunk.DiffLocation with { LineCount = i - hunk.DiffLocation.StartLine + 1 };
			}
		}
		foreach (var h in files.SelectMany (f => f.Hunks))
			while (h.Lines.Count > 0 && h.Lines[^1] == " ") h.Lines.RemoveAt (h.Lines.Count - 1);   // blank lines after the diff
		return files.Where (f => f.Hunks.Count > 0).ToList();
	}

	static PatchOutputFile ApplyFile (string key, List<Hunk> hunks, string source, string anchoringSource)
	{
		var src = SplitLines (source);
		var anchor = anchoringSource == source ? src : SplitLines (anchoringSource);
		var edits = new List<Edit>();
		var errors = new List<PatchError>();
		int maxFuzz = 0, nextFree = 0;

		for (int h = 0; h < hunks.Count; h++)
		{
			var hunk = hunks[h];
			int? at = null, overlapped = null;
			string[] lines = null;
			int fuzz;
			for (fuzz = 0; fuzz <= MaxFuzz && at == null; fuzz++)
				foreach (var variant in Variants (hunk.Lines, fuzz))
				{
					var old = variant.Where (l => l[0] != '+').Select (l => l[1..]).ToArray();
					var hint = (old.Length == 0 ? null : FindAll (anchor, old, fuzz).Cast<int?>().OrderBy (a => Math.Abs (a.Value - (hunk.HeaderLine ?? nextFree))).FirstOrDefault())
						?? hunk.HeaderLine ?? nextFree;
					var matches = old.Length == 0 ? new[] { Math.Clamp (hint, nextFree, src.Length) } : FindAll (src, old, fuzz).ToArray();
					at = matches.Where (m => m >= nextFree).Cast<int?>().OrderBy (m => Math.Abs (m.Value - hint)).FirstOrDefault();
					overlapped ??= matches.Where (m => m < nextFree).Cast<int?>().FirstOrDefault();
					if (at != null) { lines = variant; break; }
				}
			fuzz--;

			if (at == null)
			{
				errors.Add (overlapped != null
					? new PatchError (PatchErrorType.OverlappingHunk, hunk, Yaml (h, hunk, "the hunk matches only lines that an earlier hunk already changes",
						"merge it into the earlier hunk", null))
					: new PatchError (PatchErrorType.HunkNotFound, hunk, Yaml (h, hunk, "the lines that the hunk keeps or removes are not in the text",
						"copy the context and removed lines exactly from the text", Closest (src, hunk.OldLines))));
				continue;
			}

			maxFuzz = Math.Max (maxFuzz, fuzz);
			int line = at.Value, start = line;
			List<string> del = new(), ins = new();
			foreach (var l in lines)
			{
				if (l[0] == ' ') { Flush(); line++; continue; }
				if (del.Count == 0 && ins.Count == 0) start = line;
				if (l[0] == '-') del.Add (src[line++]);   // the text's own line, which may differ from the diff's in spacing
				else ins.Add (l[1..]);
			}
			Flush();
			nextFree = line;

			void Flush ()
			{
				if (del.Count > 0 || ins.Count > 0) edits.Add (new Edit (start, del.ToArray(), ins.ToArray(), fuzz));
				del.Clear();
				ins.Clear();
			}
		}

		var output = src.ToList();
		foreach (var e in edits.AsEnumerable().Reverse())
		{
			output.RemoveRange (e.LineIndex, e.DeleteLines.Length);
			output.InsertRange (e.LineIndex, e.InsertLines);
		}
		var newline = source.Contains ("\r\n") ? "\r\n" : "\n";
		return new PatchOutputFile (key, maxFuzz, edits.ToArray(), anchoringSource, source, string.Join (newline, output), errors.ToArray());
	}

	/// <summary>The hunk's lines, and at fuzz 3 the hunk with up to two context lines dropped at either end.</summary>
	static IEnumerable<string[]> Variants (List<string> lines, int fuzz)
	{
		if (fuzz < MaxFuzz) { yield return lines.ToArray(); yield break; }
		int lead = lines.TakeWhile (l => l[0] == ' ').Count(), trail = lines.AsEnumerable().Reverse().TakeWhile (l => l[0] == ' ').Count();
		for (int drop = 1; drop <= 4; drop++)
			for (int front = Math.Max (0, drop - 2); front <= Math.Min (2, drop); front++)
				if (front <= lead && drop - front <= trail && lead + trail < lines.Count)
					yield return lines.Skip (front).Take (lines.Count - drop).ToArray();
	}

	static IEnumerable<int> FindAll (string[] text, string[] old, int fuzz)
	{
		for (int i = 0; i + old.Length <= text.Length; i++)
		{
			int j = 0;
			while (j < old.Length && Same (text[i + j], old[j], fuzz)) j++;
			if (j == old.Length) yield return i;
		}
	}

	static bool Same (string a, string b, int fuzz) => fuzz switch
	{
		0 => a == b,
		1 => a.TrimEnd() == b.TrimEnd(),
		_ => Squash (a) == Squash (b)
	};

	static string Squash (string s) => string.Concat (s.Where (c => !char.IsWhiteSpace (c)));

	/// <summary>The lines of the text where most of the hunk's lines stand (ignoring spaces), for the note of an error.</summary>
	static string[] Closest (string[] text, string[] old)
	{
		if (old.Length == 0 || text.Length == 0) return null;
		var best = Enumerable.Range (0, Math.Max (1, text.Length - old.Length + 1))
			.Select (i => (i, Score: old.Where ((l, j) => i + j < text.Length && Squash (text[i + j]) == Squash (l)).Count()))
			.MaxBy (x => x.Score);
		return best.Score == 0 ? null : text.Skip (best.i).Take (old.Length).ToArray();
	}

	static string Yaml (int index, Hunk hunk, string problem, string fix, string[] closest)
	{
		var sb = new StringBuilder();
		sb.Append ($"hunk: {index + 1}\ndiff_line: {hunk.DiffLocation.StartLine + 1}\nproblem: {problem}\nexpected: |\n");
		foreach (var l in hunk.OldLines.Take (12)) sb.Append ("  ").Append (l).Append ('\n');
		if (closest != null)
		{
			sb.Append ("closest_text: |\n");
			foreach (var l in closest.Take (12)) sb.Append ("  ").Append (l).Append ('\n');
		}
		return sb.Append ("fix: ").Append (fix).ToString();
	}

	static string[] SplitLines (string text) => text.Replace ("\r\n", "\n").Split ('\n');
}
