// Stands in for the tagging part of the suite's text framework (QuaneniaSoftware.Text.Tagging, APS.Text.Wpf): tags
// (objects attached to ranges of a document's text), the ranges they are attached to (kept against the document's
// versions, or taken in one snapshot), and the collection tagger that holds them for a document. Every tagger of a
// document is known to the document's tag set, which the editor's adornment managers and indicator margin read and
// which says when any tagger's tags changed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using QuaneniaSoftware.Text.Utility;

namespace QuaneniaSoftware.Text
{
	/// <summary>A kind of classified text (a keyword, a code-fix target …) that the editor styles.</summary>
	public interface IClassificationType
	{
		string Key { get; }
		string Description { get; }
	}
}

namespace QuaneniaSoftware.Text.Implementation
{
	public class ClassificationType (string key, string description) : IClassificationType
	{
		public string Key => key;
		public string Description => description;
		public override string ToString () => Key;
	}
}

namespace QuaneniaSoftware.Text.Tagging
{
	/// <summary>Something attached to a range of text.</summary>
	public interface ITag
	{
	}

	public interface IClassificationTag : ITag
	{
		IClassificationType ClassificationType { get; }
	}

	/// <summary>A tag that makes room above (TopMargin) and below (BottomMargin) the line it is on.</summary>
	public interface IIntraLineSpacerTag : ITag
	{
		object Key { get; }
		double TopMargin { get; }
		double BottomMargin { get; }
	}

	/// <summary>A tag shown as a glyph in the editor's indicator margin, on the line that holds its range.</summary>
	public interface IIndicatorTag : ITag
	{
	}

	/// <summary>A tag with its range in one snapshot.</summary>
	public class TagSnapshotRange<T> where T : ITag
	{
		public TagSnapshotRange (TextSnapshotRange snapshotRange, T tag)
		{
			SnapshotRange = snapshotRange;
			Tag = tag;
		}

		public TextSnapshotRange SnapshotRange { get; }
		public T Tag { get; }
	}

	/// <summary>A tag with a range that follows the document's edits.</summary>
	public class TagVersionRange<T> where T : ITag
	{
		public TagVersionRange (ITextVersionRange versionRange, T tag)
		{
			VersionRange = versionRange ?? throw new ArgumentNullException (nameof (versionRange));
			Tag = tag;
		}

		public ITextVersionRange VersionRange { get; }
		public T Tag { get; }
	}

	public class TagsChangedEventArgs : EventArgs
	{
		public TagsChangedEventArgs (TextSnapshotRange snapshotRange) => SnapshotRange = snapshotRange;

		/// <summary>The range whose tags changed.</summary>
		public TextSnapshotRange SnapshotRange { get; }
	}

	/// <summary>A source of tags for a document.</summary>
	public interface ITagger
	{
		string Key { get; }
		/// <summary>Each tag with its range.</summary>
		IEnumerable<(ITextVersionRange Range, ITag Tag)> GetTagRanges ();
		event EventHandler<TagsChangedEventArgs> TagsChanged;
	}

	/// <summary>The taggers of one document.</summary>
	public sealed class DocumentTagSet
	{
		static readonly ConditionalWeakTable<ITextDocument, DocumentTagSet> _sets = new ();
		readonly List<ITagger> _taggers = new ();

		public static DocumentTagSet Get (ITextDocument document) => _sets.GetValue (document, d => new DocumentTagSet ());

		/// <summary>Raised when a tagger was added or removed, or its tags changed.</summary>
		public event EventHandler Changed;

		public ITagger[] Taggers
		{
			get { lock (_taggers) return _taggers.ToArray (); }
		}

		/// <summary>The tags of type T of all taggers, each with its range in the snapshot (deleted ranges left out).</summary>
		public IEnumerable<TagSnapshotRange<T>> GetTags<T> (ITextSnapshot snapshot) where T : ITag
			=> from tagger in Taggers
			   from r in tagger.GetTagRanges ()
			   where r.Tag is T
			   let range = r.Range.Translate (snapshot)
			   where !range.IsDeleted
			   orderby range.StartOffset
			   select new TagSnapshotRange<T> (range, (T)r.Tag);

		internal void Add (ITagger tagger)
		{
			lock (_taggers) _taggers.Add (tagger);
			tagger.TagsChanged += OnTagsChanged;
			Changed?.Invoke (this, EventArgs.Empty);
		}

		internal void Remove (ITagger tagger)
		{
			lock (_taggers) _taggers.Remove (tagger);
			tagger.TagsChanged -= OnTagsChanged;
			Changed?.Invoke (this, EventArgs.Empty);
		}

		void OnTagsChanged (object sender, TagsChangedEventArgs e) => Changed?.Invoke (this, EventArgs.Empty);
	}
}

namespace QuaneniaSoftware.Text.Tagging.Implementation
{
	/// <summary>A tagger that holds the tags given to it, each with its version range, in the order they were added.</summary>
	public class CollectionTagger<T> : ITagger, IEnumerable<TagVersionRange<T>> where T : ITag
	{
		readonly List<TagVersionRange<T>> _tagRanges = new ();
		DocumentTagSet _tagSet;

		/// <param name="orderings">Where the tagger's tags go among other taggers' (kept; the stand-in does not order taggers).</param>
		/// <param name="isForLanguage">Whether a language made the tagger (kept).</param>
		public CollectionTagger (string key, IEnumerable<Ordering> orderings, ICodeDocument document, bool isForLanguage)
		{
			Key = key;
			Orderings = orderings?.ToArray () ?? Array.Empty<Ordering> ();
			Document = document;
			IsForLanguage = isForLanguage;
			if (document != null) (_tagSet = DocumentTagSet.Get (document)).Add (this);
		}

		public string Key { get; }
		public IReadOnlyList<Ordering> Orderings { get; }
		public ICodeDocument Document { get; }
		public bool IsForLanguage { get; }

		public event EventHandler<TagsChangedEventArgs> TagsChanged;
		public event NotifyCollectionChangedEventHandler CollectionChanged;

		public int Count => _tagRanges.Count;

		/// <summary>The tag's version range, or null when the tagger does not hold the tag.</summary>
		public TagVersionRange<T> this[T tag] => _tagRanges.FirstOrDefault (r => Equals (r.Tag, tag));

		public void Add (TagVersionRange<T> tagRange)
		{
			_tagRanges.Add (tagRange ?? throw new ArgumentNullException (nameof (tagRange)));
			OnCollectionChanged (new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Add, tagRange));
			RaiseTagsChangedFor (tagRange);
		}

		public TagVersionRange<T> Add (TextSnapshotRange snapshotRange, T tag)
		{
			var tagRange = new TagVersionRange<T> (snapshotRange.ToVersionRange (TextRangeTrackingModes.Default), tag);
			Add (tagRange);
			return tagRange;
		}

		public bool Remove (TagVersionRange<T> tagRange)
		{
			if (tagRange == null || !_tagRanges.Remove (tagRange)) return false;
			OnCollectionChanged (new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Remove, tagRange));
			RaiseTagsChangedFor (tagRange);
			return true;
		}

		public bool Remove (T tag) => Remove (this[tag]);

		public void Clear ()
		{
			if (_tagRanges.Count == 0) return;
			_tagRanges.Clear ();
			OnCollectionChanged (new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Reset));
			if (Document != null) OnTagsChanged (new TagsChangedEventArgs (Document.CurrentSnapshot.SnapshotRange));
		}

		void RaiseTagsChangedFor (TagVersionRange<T> tagRange)
		{
			if (Document != null) OnTagsChanged (new TagsChangedEventArgs (tagRange.VersionRange.Translate (Document.CurrentSnapshot)));
		}

		protected virtual void OnTagsChanged (TagsChangedEventArgs e) => TagsChanged?.Invoke (this, e);

		protected virtual void OnCollectionChanged (NotifyCollectionChangedEventArgs e) => CollectionChanged?.Invoke (this, e);

		/// <summary>Detaches the tagger from its document.</summary>
		public void Close ()
		{
			_tagSet?.Remove (this);
			_tagSet = null;
			OnClosed ();
		}

		protected virtual void OnClosed ()
		{
		}

		IEnumerable<(ITextVersionRange Range, ITag Tag)> ITagger.GetTagRanges () => _tagRanges.ToArray ().Select (r => (r.VersionRange, (ITag)r.Tag));

		public IEnumerator<TagVersionRange<T>> GetEnumerator () => ((IEnumerable<TagVersionRange<T>>)_tagRanges.ToArray ()).GetEnumerator ();
		IEnumerator IEnumerable.GetEnumerator () => GetEnumerator ();
	}

	/// <summary>A tag that classifies its range (shown in the style of its classification type).</summary>
	public class ClassificationTag (IClassificationType classificationType) : IClassificationTag
	{
		public IClassificationType ClassificationType => classificationType;
	}
}

namespace QuaneniaSoftware.Text.Utility
{
	public enum OrderPlacement
	{
		Before,
		After
	}

	/// <summary>Where an item (a tagger, an adornment layer) goes relative to the item with the key.</summary>
	public class Ordering
	{
		public Ordering (string key, OrderPlacement placement)
		{
			Key = key;
			Placement = placement;
		}

		public string Key { get; }
		public OrderPlacement Placement { get; }
	}
}
