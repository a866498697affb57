// Stands in for the document model of the suite's text framework (QuaneniaSoftware.Text, APS.Text.Wpf): a document
// whose text is held in immutable snapshots, each with its lines and (through the document's language) its tokens,
// and the code document that keeps the result of its language's parser (ParseData). A text change (TextChange.cs)
// makes the next snapshot and is kept, with the snapshot it came from, so that offsets and ranges move from one
// snapshot to another; it also becomes a step of the undo history. A change with no operations does neither. Setting
// the language makes a new snapshot of the same text. After each new snapshot the language's parser (if it has one)
// is asked for new parse data, through the ambient parse-request dispatcher or, when none is set, at once on the
// calling thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneniaSoftware.Text.Lexing;
using QuaneniaSoftware.Text.Parsing;
using QuaneniaSoftware.Text.Undo;

namespace QuaneniaSoftware.Text
{
	public interface ITextDocument
	{
		ITextSnapshot CurrentSnapshot { get; }
		/// <summary>Keeps the user from editing the text in a view; changes made in code still apply.</summary>
		bool IsReadOnly { get; set; }
		/// <summary>The columns from one tab stop to the next.</summary>
		int TabSize { get; set; }
		/// <summary>Whether an indent typed with Tab is made of spaces.</summary>
		bool AutoConvertTabsToSpaces { get; set; }
		IUndoHistory UndoHistory { get; }
		/// <summary>Replaces the text as a fresh start: the undo history is cleared.</summary>
		void SetText (string text);
		/// <summary>Replaces the text as one undoable change.</summary>
		bool SetText (ITextChangeType type, string text, ITextChangeOptions options = null);
		bool InsertText (ITextChangeType type, int offset, string text, ITextChangeOptions options = null);
		bool AppendText (ITextChangeType type, string text, ITextChangeOptions options = null);
		bool ReplaceText (ITextChangeType type, TextRange range, string text, ITextChangeOptions options = null);
		bool ReplaceText (ITextChangeType type, int offset, int length, string text, ITextChangeOptions options = null);
		/// <summary>A change against the current snapshot, applied by its Apply().</summary>
		ITextChange CreateTextChange (ITextChangeType type, ITextChangeOptions options);
		/// <summary>Raised after the text (CurrentSnapshot) changed.</summary>
		event EventHandler TextChanged;
	}

	public interface ICodeDocument : ITextDocument
	{
		ISyntaxLanguage Language { get; set; }
		/// <summary>The last result of the language's parser, or null.</summary>
		IParseData ParseData { get; }
		/// <summary>Raised (on the parsing thread) when ParseData changed.</summary>
		event EventHandler ParseDataChanged;
	}

	public interface ITextSnapshotLine
	{
		int Index { get; }
		int StartOffset { get; }
		/// <summary>The offset of the line's end, before its terminator.</summary>
		int EndOffset { get; }
		/// <summary>The line's text without its terminator.</summary>
		string Text { get; }
		/// <summary>The line without its terminator.</summary>
		TextRange TextRange { get; }
		int Length { get; }
		/// <summary>The offset of the first character that is not a space or tab (EndOffset when there is none).</summary>
		int FirstNonWhitespaceCharacterOffset { get; }
		/// <summary>The columns of the leading spaces and tabs (a tab reaches the next tab stop).</summary>
		int IndentAmount { get; }
	}

	public interface ITextSnapshotLineCollection : IReadOnlyList<ITextSnapshotLine>
	{
	}

	public interface ITextSnapshotReader
	{
		bool IsAtSnapshotEnd { get; }
		/// <summary>The offset of the next token.</summary>
		int Offset { get; }
		/// <summary>Returns the next token and moves past it; null at the end of the snapshot.</summary>
		IToken ReadToken ();
	}

	public partial interface ITextSnapshot
	{
		ITextDocument Document { get; }
		int Version { get; }
		string Text { get; }
		int Length { get; }
		ITextSnapshotLineCollection Lines { get; }
		TextPosition OffsetToPosition (int offset);
		int PositionToOffset (TextPosition position);
		string GetSubstring (TextRange range);
		/// <summary>The text as it is.</summary>
		string GetText ();
		/// <summary>The text with every line terminator (CR LF, CR or LF) written as the one given.</summary>
		string GetText (LineTerminator lineTerminator);
		/// <summary>A change against this snapshot, applied to the document by its Apply().</summary>
		ITextChange CreateTextChange (ITextChangeType type, ITextChangeOptions options);
		/// <summary>A reader of the snapshot's tokens, starting at the token that holds the offset.</summary>
		ITextSnapshotReader GetReader (int offset);
	}

	public class CodeDocument : ICodeDocument, IParseTarget
	{
		readonly object _sync = new ();
		readonly UndoHistory _undoHistory;
		TextSnapshot _snapshot;
		ISyntaxLanguage _language;
		IParseData _parseData;
		int _parseDataVersion = -1;
		int _tabSize = 4;

		public CodeDocument ()
		{
			// Until a language is set, the text is plain text: a language with no services.
			_language = new Implementation.SyntaxLanguage ("PlainText");
			_snapshot = new TextSnapshot (this, 0, "", null, _tabSize);
			_undoHistory = new UndoHistory (this);
		}

		public ITextSnapshot CurrentSnapshot => _snapshot;
		public bool IsReadOnly { get; set; }
		public IParseData ParseData => _parseData;
		public IUndoHistory UndoHistory => _undoHistory;
		public bool AutoConvertTabsToSpaces { get; set; }

		public int TabSize
		{
			get => _tabSize;
			set => _tabSize = Math.Max (1, value);
		}

		public event EventHandler TextChanged;
		public event EventHandler ParseDataChanged;
		/// <summary>Raised before a change makes the next snapshot; a handler may cancel the change.</summary>
		public event EventHandler<Windows.Controls.SyntaxEditor.EditorSnapshotChangingEventArgs> TextChanging;

		public ISyntaxLanguage Language
		{
			get => _language;
			set
			{
				_language = value;
				// The tokens depend on the language, so the same text gets a new snapshot.
				Apply (new TextChange (TextChangeTypes.Custom, null, Array.Empty<TextChangeOperation> ()), record: false);
			}
		}

		public void SetText (string text)
		{
			SetText (TextChangeTypes.TextReplacement, text);
			_undoHistory.Clear ();
		}

		public bool SetText (ITextChangeType type, string text, ITextChangeOptions options = null)
			=> ReplaceText (type, 0, _snapshot.Length, text, options);

		public bool InsertText (ITextChangeType type, int offset, string text, ITextChangeOptions options = null)
			=> ReplaceText (type, offset, 0, text, options);

		public bool AppendText (ITextChangeType type, string text, ITextChangeOptions options = null)
			=> InsertText (type, _snapshot.Length, text, options);

		public bool ReplaceText (ITextChangeType type, TextRange range, string text, ITextChangeOptions options = null)
			=> ReplaceText (type, range.StartOffset, range.Length, text, options);

		public bool ReplaceText (ITextChangeType type, int offset, int length, string text, ITextChangeOptions options = null)
		{
			var change = CreateTextChange (type, options);
			change.ReplaceText (offset, length, text);
			return change.Apply ();
		}

		public ITextChange CreateTextChange (ITextChangeType type, ITextChangeOptions options) => new TextChange (this, _snapshot, type, options);

		/// <summary>Applies a change built by CreateTextChange: its requests become operations on the current text.</summary>
		internal bool Apply (TextChange change)
		{
			lock (_sync) change.Resolve (_snapshot);
			// A change with nothing to do makes no snapshot and no undo step.
			return change.Operations.Count > 0 && Apply (change, record: true);
		}

		/// <summary>Applies a change whose operations are resolved against the current text, making the next snapshot.</summary>
		internal bool Apply (TextChange change, bool record)
		{
			lock (_sync)
			{
				var text = new StringBuilder (_snapshot.Text);
				foreach (var op in change.Operations)
				{
					if (op.Offset + op.DeletedText.Length > text.Length || text.ToString (op.Offset, op.DeletedText.Length) != op.DeletedText)
						throw new InvalidOperationException ("The change does not fit the document's text.");
					text.Remove (op.Offset, op.DeletedText.Length).Insert (op.Offset, op.InsertedText);
				}
				var next = new TextSnapshot (this, _snapshot.Version + 1, text.ToString (), _language?.GetService<ILexer> (), _tabSize);
				if (change.Operations.Count > 0 && TextChanging != null)
				{
					var e = new Windows.Controls.SyntaxEditor.EditorSnapshotChangingEventArgs (next, change);
					TextChanging (this, e);
					if (e.Cancel) return false;
				}
				_snapshot.Link (change, next);
				_snapshot = next;
			}
			if (record) _undoHistory.Record (change);

			TextChanged?.Invoke (this, EventArgs.Empty);
			RequestParse ();
			return true;
		}

		void RequestParse ()
		{
			var parser = _language?.GetService<IParser> ();
			if (parser == null)
			{
				SetParseData (null, _snapshot.Version);
				return;
			}

			var request = new ParseRequest (_snapshot, parser, this);
			var dispatcher = AmbientParseRequestDispatcherProvider.Dispatcher;
			if (dispatcher != null)
				dispatcher.QueueRequest (request);
			else
				NotifyParseComplete (request, parser.Parse (request));
		}

		public void NotifyParseComplete (IParseRequest request, IParseData parseData)
			=> SetParseData (parseData, request.Snapshot.Version);

		void SetParseData (IParseData parseData, int version)
		{
			lock (_sync)
			{
				// A result for an older snapshot that arrives after a newer one is dropped.
				if (version < _parseDataVersion) return;
				_parseDataVersion = version;
				_parseData = parseData;
			}
			ParseDataChanged?.Invoke (this, EventArgs.Empty);
		}
	}

	sealed partial class TextSnapshot : ITextSnapshot
	{
		readonly ILexer _lexer;
		readonly Lazy<LineCollection> _lines;
		readonly Lazy<IReadOnlyList<IToken>> _tokens;
		// The change made to this snapshot and the snapshot it made (null while this is the document's current one).
		TextChange _nextChange;
		TextSnapshot _next;

		public TextSnapshot (CodeDocument document, int version, string text, ILexer lexer, int tabSize)
		{
			Document = document;
			Version = version;
			Text = text;
			_lexer = lexer;
			_lines = new (() => new LineCollection (text, tabSize));
			_tokens = new (() => _lexer != null ? _lexer.Tokenize (text)
				: text.Length == 0 ? Array.Empty<IToken> () : new IToken[] { new Token (Lexing.Implementation.RegexLexer.DefaultTokenKey, 0, text.Length) });
		}

		public ITextDocument Document { get; }
		public int Version { get; }
		public string Text { get; }
		public int Length => Text.Length;
		public ITextSnapshotLineCollection Lines => _lines.Value;

		public TextPosition OffsetToPosition (int offset)
		{
			offset = Math.Clamp (offset, 0, Length);
			var line = _lines.Value.LineOfOffset (offset);
			return new TextPosition (line, offset - _lines.Value[line].StartOffset);
		}

		public int PositionToOffset (TextPosition position)
		{
			var lines = _lines.Value;
			var line = lines[Math.Clamp (position.Line, 0, lines.Count - 1)];
			return Math.Min (line.StartOffset + Math.Max (0, position.Character), line.EndOffset);
		}

		public string GetSubstring (TextRange range)
		{
			int start = Math.Clamp (range.StartOffset, 0, Length), end = Math.Clamp (range.EndOffset, start, Length);
			return Text.Substring (start, end - start);
		}

		public ITextSnapshotReader GetReader (int offset) => new Reader (_tokens.Value, offset, Length);

		public string GetText () => Text;

		public string GetText (LineTerminator lineTerminator)
			=> string.Join (lineTerminator == LineTerminator.Newline ? "\n" : "\r\n", Lines.Select (l => l.Text));

		public ITextChange CreateTextChange (ITextChangeType type, ITextChangeOptions options) => new TextChange ((CodeDocument)Document, this, type, options);

		internal void Link (TextChange change, TextSnapshot next) => (_nextChange, _next) = (change, next);

		/// <summary>The change that made the next snapshot from this one (null while this is the current one).</summary>
		internal TextChange NextChange => _nextChange;

		/// <summary>Moves an offset of one snapshot onto another of the same document, older or newer, through the
		/// changes between them. An offset where text was inserted goes after that text when <paramref name="after"/>.</summary>
		internal static int TranslateOffset (ITextSnapshot from, ITextSnapshot to, int offset, bool after)
		{
			if (from == to) return offset;
			if (from?.Document != to?.Document) throw new ArgumentException ("The snapshots are not of the same document.");

			// Forward: through each change from the older snapshot on.
			for (var s = (TextSnapshot)from; s != null; s = s._next)
				if (s == to) return offset;
				else if (s._nextChange != null) offset = s._nextChange.Operations.Aggregate (offset, (o, op) => op.Translate (o, after));

			// Backward: the changes from the target up to this snapshot, undone newest first.
			var changes = new List<TextChange> ();
			for (var s = (TextSnapshot)to; s != from; s = s._next)
				changes.Add (s._nextChange);
			offset = Math.Clamp (offset, 0, from.Length);
			for (int i = changes.Count - 1; i >= 0; i--)
				offset = changes[i].Operations.Reverse ().Aggregate (offset, (o, op) => op.Inverse.Translate (o, after));
			return offset;
		}

		sealed class Reader : ITextSnapshotReader
		{
			readonly IReadOnlyList<IToken> _tokens;
			readonly int _length;
			int _index;

			public Reader (IReadOnlyList<IToken> tokens, int offset, int length)
			{
				_tokens = tokens;
				_length = length;
				while (_index < tokens.Count && tokens[_index].EndOffset <= offset) _index++;
			}

			public bool IsAtSnapshotEnd => _index >= _tokens.Count;
			public int Offset => IsAtSnapshotEnd ? _length : _tokens[_index].StartOffset;
			public IToken ReadToken () => IsAtSnapshotEnd ? null : _tokens[_index++];
		}

		sealed class Line (int index, int startOffset, string text, int tabSize) : ITextSnapshotLine
		{
			public int Index => index;
			public int StartOffset => startOffset;
			public int EndOffset => startOffset + text.Length;
			public string Text => text;
			public TextRange TextRange => new (StartOffset, EndOffset);
			public int Length => text.Length;

			int IndentLength => text.Length - text.TrimStart (' ', '\t').Length;

			public int FirstNonWhitespaceCharacterOffset => startOffset + IndentLength;

			public int IndentAmount => text.Take (IndentLength).Aggregate (0, (column, c) => c == '\t' ? (column / tabSize + 1) * tabSize : column + 1);
		}

		sealed class LineCollection : List<ITextSnapshotLine>, ITextSnapshotLineCollection
		{
			public LineCollection (string text, int tabSize)
			{
				int start = 0;
				for (int i = 0; i < text.Length; i++)
				{
					if (text[i] != '\r' && text[i] != '\n') continue;
					Add (new Line (Count, start, text.Substring (start, i - start), tabSize));
					if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
					start = i + 1;
				}
				Add (new Line (Count, start, text.Substring (start), tabSize));
			}

			/// <summary>The index of the line that holds the offset (a terminator belongs to its line).</summary>
			public int LineOfOffset (int offset)
			{
				int lo = 0, hi = Count - 1;
				while (lo < hi)
				{
					int mid = (lo + hi + 1) / 2;
					if (this[mid].StartOffset <= offset) lo = mid; else hi = mid - 1;
				}
				return lo;
			}
		}
	}
}
