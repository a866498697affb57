/*
 * Describes a transformation that makes a script stand alone, and then applies it to the query.
 * SelfContainedResult holds the text edits for the source, the namespaces, NuGet packages and
 * assembly references to add, and the flag to switch off 'My Extensions'. ApplyTo rewrites the
 * source first and then merges those properties in one change transaction. A QueryPropertySnapshot
 * taken beforehand can compare against the query later and put the four properties back. The block
 * tallies and the added counts feed GetSummaryMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LINQPad.ExecutionModel.SelfContained
{
	/// <summary>
	/// The knobs for a "make this script self contained" transformation.
	/// </summary>
	record SelfContainedOptions(bool EmbedMyExtensions, bool InlineLoads, string MyExtensionsPath = null, bool AnnotateInlinedLoads = true, bool PortableReferencesOnly = false)
	{
		/// <summary>Where to find 'My Extensions' to embed - defaults to the current query file of 'My Extensions'.</summary>
		public string ResolvedMyExtensionsPath => this.MyExtensionsPath ?? MyExtensionsManager.QueryFilePath;
	}

	/// <summary>A replacement of <paramref name="Length"/> characters starting at <paramref name="Offset"/> by <paramref name="NewText"/>.</summary>
	record TextEdit(int Offset, int Length, string NewText);

	/// <summary>
	/// The query properties the 'make self contained' transformation touches - the 'My Extensions'
	/// flag, the added namespace imports, the added library references and the added NuGet references.
	/// A snapshot lets the "Undo" button put things back exactly as they were.
	/// </summary>
	record QueryPropertySnapshot(bool DisableMyExtensions, string[] AdditionalNamespaces, NuGetPackageRef[] NuGetReferences, string[] AdditionalReferences)
	{
		public static QueryPropertySnapshot Take(QueryCore q) => new(q.DisableMyExtensions, q.AdditionalNamespaces, q.NuGetReferences, q.AdditionalReferences);

		/// <summary>
		/// Puts the properties back, all within a single change transaction.
		/// </summary>
		public void RestoreTo(QueryCore q)
		{
			using (q.TransactChanges())
			{
				q.DisableMyExtensions = this.DisableMyExtensions;
				q.AdditionalNamespaces = this.AdditionalNamespaces;
				q.NuGetReferences = this.NuGetReferences;
				q.AdditionalReferences = this.AdditionalReferences;
			}
		}

		/// <summary>
		/// Compares each array element by element and in order, so the same namespaces in a
		/// different order count as a change. AsSpan turns a null array into an empty span, so null
		/// and empty compare equal.
		/// </summary>
		public bool SameAs(QueryPropertySnapshot other) =>
			this.DisableMyExtensions == other.DisableMyExtensions &&
			this.AdditionalNamespaces.AsSpan().SequenceEqual(other.AdditionalNamespaces.AsSpan()) &&
			this.NuGetReferences.AsSpan().SequenceEqual(other.NuGetReferences.AsSpan()) &&
			this.AdditionalReferences.AsSpan().SequenceEqual(other.AdditionalReferences.AsSpan());
	}

	/// <summary>
	/// The full picture of a self contained extraction: the text edits, the property changes, some
	/// status flags, and a running tally of what was inlined (used to build the summary messages).
	/// </summary>
	class SelfContainedResult
	{
		public readonly string OriginalSource;
		public readonly SelfContainedOptions Options;

		/// <summary>
		/// The edits must not overlap, because ApplyEdits throws on overlapping ranges.
		/// </summary>
		public TextEdit[] Edits = [];

		public bool DisableMyExtensions;
		public string[] NamespacesToAdd = [];
		public NuGetPackageRef[] NuGetsToAdd = [];
		public string[] ReferencesToAdd = [];
		public bool RequiresProgramMode;
		public string RequiresProgramModeBecause;
		public bool UsedUntrimmedFallback;

		public readonly List<string> Warnings = [];

		/// <summary>
		/// The compile errors that exist in the *trimmed output* but not in the original source.
		/// </summary>
		public string[] NewErrors = [];

		/// <summary>
		/// Each entry becomes one line of the summary, in the order it was added.
		/// </summary>
		public readonly List<BlockSummary> Blocks = [];

		public record BlockSummary(string Name, bool IsMyExtensions, int KeptMembers, int TotalMembers, int KeptTypes, int TotalTypes, bool HasStatements);

		public SelfContainedResult(string originalSource, SelfContainedOptions options)
		{ this.OriginalSource = originalSource; this.Options = options; }

		/// <summary>
		/// Rebuilt from OriginalSource and Edits on every read, so it reflects later changes to
		/// Edits.
		/// </summary>
		public string NewSource => ApplyEdits(OriginalSource, Edits);

		/// <summary>
		/// Applies non-overlapping edits to a source string in one pass.
		/// </summary>
		public static string ApplyEdits(string source, IEnumerable<TextEdit> edits)
		{
			var sb = new StringBuilder(source.Length);
			int pos = 0;

			// Sorting by Length after Offset puts a zero-length insertion ahead of a replacement
			// at the same offset. In the other order the replacement would move pos past that
			// offset and the insertion would throw. Insertions that share an offset keep their
			// given order because OrderBy is stable.
			foreach (var e in edits.OrderBy(e => e.Offset).ThenBy(e => e.Length))
			{
				// This catches any edit that starts inside the range the previous edit replaced.
				if (e.Offset < pos)
					throw new InvalidOperationException("Overlapping edits");

				// For example, take the source "abcdef" with edits (1,2,"X") and (4,0,"Y"). The
				// first edit appends "a" and "X", and pos becomes 3. The second appends "d" and
				// "Y", and pos becomes 4. The tail "ef" is then added, which gives "aXdYef".
				sb.Append(source, pos, e.Offset - pos).Append(e.NewText);
				pos = e.Offset + e.Length;
			}

			return sb.Append(source, pos, source.Length - pos).ToString();
		}

		/// <summary>Merges the extracted script's needs into the property values of the query.</summary>
		public void ApplyPropertiesTo(QueryCore q)
		{
			using (q.TransactChanges())
			{
				// Existing namespaces come first, and Distinct keeps the first copy of each, so
				// the current order is preserved.
				if (NamespacesToAdd.Length > 0)
					q.AdditionalNamespaces = [.. q.AdditionalNamespaces.Concat(NamespacesToAdd).Distinct()];

				if (NuGetsToAdd.Length > 0)
					q.NuGetReferences = [.. NuGetPackageRef.Combine(q.NuGetReferences, NuGetsToAdd)];

				// Union drops any reference that FileReferenceComparer treats as equal to one
				// already present.
				if (ReferencesToAdd.Length > 0)
					q.AdditionalReferences = [.. q.AdditionalReferences.Union(ReferencesToAdd, FileReferenceComparer.Instance)];

				// This only ever switches the flag on and never clears a setting the user already
				// has.
				if (DisableMyExtensions)
					q.DisableMyExtensions = true;
			}
		}

		/// <summary>Swaps the whole content of the query for what was extracted, and adds the required properties.</summary>
		public void ApplyTo(QueryCore q)
		{
			// The new source is set before the properties are merged.
			q.SetSource(NewSource, false);
			ApplyPropertiesTo(q);
		}

		/// <summary>The human readable summary message shown after a run.</summary>
		public string GetSummaryMessage(string undoShortcut)
		{
			var lines = new List<string>();

			foreach (var b in Blocks)
			{
				var parts = DescribeParts(b);
				// A null value here selects the "nothing was needed" wording below.
				string partsText = parts.Length == 0 ? null : string.Join(", ", parts);

				if (b.IsMyExtensions)
					lines.Add(partsText == null ? "Your script doesn't use anything from 'My Extensions', which has now been disabled for this script."
												: $"'My Extensions' embedded ({partsText}) and disabled for this script.");
				else
					lines.Add(partsText == null ? $"'{b.Name}' inlined (nothing was needed)." : $"'{b.Name}' inlined ({partsText}).");
			}

			// This covers the case where 'My Extensions' was switched off but no 'My Extensions'
			// block was inlined, so no per-block line mentions it.
			if (!Blocks.Any(b => b.IsMyExtensions) && DisableMyExtensions)
				lines.Add("'My Extensions' has now been disabled for this script.");

			// Plural returns null for a count of zero, so only non-empty categories reach the
			// "Added" line.
			var added = new[] { Plural(NamespacesToAdd.Length, "namespace import"), Plural(NuGetsToAdd.Length, "NuGet reference"), Plural(ReferencesToAdd.Length, "assembly reference") }
				.Where(s => s != null).ToArray();

			if (added.Length > 0)
				lines.Add("Added " + string.Join(", ", added) + ".");

			if (UsedUntrimmedFallback)
				lines.Add("The trimmed result didn't compile, so everything was copied.");

			lines.AddRange(Warnings);

			// The leading line break leaves a blank line between the undo hint and the rest of the
			// summary.
			if (!string.IsNullOrEmpty(undoShortcut))
				lines.Add("\r\n" + undoShortcut + " to undo.");

			return string.Join("\r\n", lines);
		}

		/// <summary>A human readable breakdown of what got pulled in from a block.</summary>
		internal static string[] DescribeParts(BlockSummary b) => new[]
		{
			b.HasStatements ? "its statements" : null,
			Describe(b.KeptMembers, b.TotalMembers, "member"),
			Describe(b.KeptTypes, b.TotalTypes, "type"),
		}.Where(s => s != null).ToArray();

		/// <summary>
		/// With 3 of 3 members this gives "all 3 members" and with 2 of 5 it gives "2 of 5
		/// members". With 1 of 1 it gives "1 of 1 member", because the "all" form needs more than
		/// one. A kept count of 0 gives null, and DescribeParts then leaves it out.
		/// </summary>
		internal static string Describe(int kept, int total, string noun) =>
			kept == 0 ? null : kept == total && kept > 1 ? $"all {Plural(total, noun)}" : $"{kept} of {Plural(total, noun)}";

		/// <summary>
		/// Returns null for zero so that callers can filter the part out. Larger counts get a plain
		/// "s" suffix.
		/// </summary>
		internal static string Plural(int count, string noun) => count switch
		{
			0 => null,
			1 => "1 " + noun,
			_ => $"{count} {noun}s",
		};
	}
}
