// Stands in for the outlining part of the suite's WPF syntax editor (QuaneniaSoftware.Windows.Controls.SyntaxEditor
// .Outlining, APS.SyntaxEditor.Wpf): the outliner service of a language, the outlining source it returns (the
// collapsible ranges of a snapshot, each with its node definition), and the base class that languages fill with
// ranges. TranslateTo moves the ranges onto a later snapshot of the same document: the documents here change only
// by whole-text replacement, so the ranges are kept when the text is the same and cut to the new length otherwise.
using System;
using System.Collections.Generic;
using QuaneniaSoftware.Text;

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining
{
	public enum OutliningMode
	{
		None,
		Manual,
		Automatic
	}

	/// <summary>When an automatic outliner's source is asked for again.</summary>
	public enum AutomaticOutliningUpdateTrigger
	{
		/// <summary>After each text change.</summary>
		TextChanged,
		/// <summary>When the document's parse data changed (after a background parse).</summary>
		BackgroundParse,
		/// <summary>When the language's parser has parsed the document.</summary>
		OnParse,
		/// <summary>When the document's parse data changed.</summary>
		ParseDataChanged
	}

	public interface IOutliner
	{
		IOutliningSource GetOutliningSource (ITextSnapshot snapshot);
		AutomaticOutliningUpdateTrigger UpdateTrigger { get; }
	}

	/// <summary>A kind of collapsible node, with the text shown in place of the node when collapsed.</summary>
	public class OutliningNodeDefinition
	{
		public OutliningNodeDefinition (string key) => Key = key;

		public string Key { get; }
		/// <summary>The node is a body (implementation) that "collapse to definitions" collapses.</summary>
		public bool IsImplementation { get; set; }
		public object DefaultCollapsedContent { get; set; } = "...";
	}

	/// <summary>One collapsible range; IsOpen: its end was not found, so it runs to the end of the snapshot.</summary>
	public readonly record struct OutliningNodeRange (TextRange Range, OutliningNodeDefinition Definition, bool IsOpen);

	public interface IOutliningSource
	{
		ITextSnapshot Snapshot { get; }
		/// <summary>The nodes in the order they were found.</summary>
		IReadOnlyList<OutliningNodeRange> Nodes { get; }
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation
{
	public abstract class RangeOutliningSourceBase : IOutliningSource
	{
		readonly List<OutliningNodeRange> _nodes = new ();
		readonly object _sync = new ();

		protected RangeOutliningSourceBase (ITextSnapshot snapshot) => Snapshot = snapshot;

		public ITextSnapshot Snapshot { get; private set; }

		public IReadOnlyList<OutliningNodeRange> Nodes
		{
			get { lock (_sync) return _nodes.ToArray (); }
		}

		protected void AddNode (TextRange range, OutliningNodeDefinition definition)
		{
			lock (_sync) _nodes.Add (new (range, definition, false));
		}

		/// <summary>Adds a node that starts at the offset and has no end (it runs to the end of the snapshot).</summary>
		protected void AddOpenNode (int startOffset, OutliningNodeDefinition definition)
		{
			lock (_sync) _nodes.Add (new (new TextRange (startOffset, Snapshot.Length), definition, true));
		}

		public void TranslateTo (ITextSnapshot snapshot)
		{
			lock (_sync)
			{
				if (snapshot == null || snapshot == Snapshot) return;
				bool sameText = snapshot.Text == Snapshot.Text;
				for (int i = 0; i < _nodes.Count; i++)
				{
					var n = _nodes[i];
					var range = n.IsOpen ? new TextRange (n.Range.StartOffset, snapshot.Length)
						: sameText ? n.Range
						: new TextRange (Math.Min (n.Range.StartOffset, snapshot.Length), Math.Min (n.Range.EndOffset, snapshot.Length));
					_nodes[i] = n with { Range = range };
				}
				Snapshot = snapshot;
			}
		}
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor
{
	using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining;

	public static class SyntaxLanguageExtensions
	{
		/// <summary>The language's outliner service, or null when it has none.</summary>
		public static IOutliner GetOutliner (this ISyntaxLanguage language) => language?.GetService<IOutliner> ();
	}
}
