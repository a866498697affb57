// Stands in for the document model of the suite's text framework (QuaneniaSoftware.Text, APS.Text.Wpf): a document
// whose text is held in immutable snapshots, each with its lines and (through the document's language) its tokens,
// and the code document that keeps the result of its language's parser (ParseData). Setting the text or the
// language makes a new snapshot and asks the language's parser (if it has one) for new parse data, through the
// ambient parse-request dispatcher or, when none is set, at once on the calling thread.
using System;
using System.Collections.Generic;
using QuaneniaSoftware.Text.Lexing;
using QuaneniaSoftware.Text.Parsing;

namespace QuaneniaSoftware.Text
{
	public interface ITextDocument
	{
		ITextSnapshot CurrentSnapshot { get; }
		bool IsReadOnly { get; set; }
		void SetText (string text);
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

	public interface ITextSnapshot
	{
		ITextDocument Document { get; }
		int Version { get; }
		string Text { get; }
		int Length { get; }
		ITextSnapshotLineCollection Lines { get; }
		TextPosition OffsetToPosition (int offset);
		int PositionToOffset (TextPosition position);
		string GetSubstring (TextRange range);
		/// <summary>A reader of the snapshot's tokens, starting at the token that holds the offset.</summary>
		ITextSnapshotReader GetReader (int offset);
	}

	public class CodeDocument : ICodeDocument, IParseTarget
	{
		readonly object _sync = new ();
		TextSnapshot _snapshot;
		ISyntaxLanguage _language;
		IParseData _parseData;
		int _parseDataVersion = -1;

		public CodeDocument ()
		{
			// Until a language is set, the text is plain text: a language with no services.
			_language = new Implementation.SyntaxLanguage ("PlainText");
			_snapshot = new TextSnapshot (this, 0, "", null);
		}

		public ITextSnapshot CurrentSnapshot => _snapshot;
		public bool IsReadOnly { get; set; }
		public IParseData ParseData => _parseData;

		public event EventHandler TextChanged;
		public event EventHandler ParseDataChanged;

		public ISyntaxLanguage Language
		{
			get => _language;
			set
			{
				_language = value;
				// The tokens depend on the language, so the same text gets a new snapshot.
				ReplaceSnapshot (_snapshot.Text);
			}
		}

		public void SetText (string text) => ReplaceSnapshot (text ?? "");

		void ReplaceSnapshot (string text)
		{
			lock (_sync)
				_snapshot = new TextSnapshot (this, _snapshot.Version + 1, text, _language?.GetService<ILexer> ());

			TextChanged?.Invoke (this, EventArgs.Empty);
			RequestParse ();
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

	sealed class TextSnapshot : ITextSnapshot
	{
		readonly ILexer _lexer;
		readonly Lazy<LineCollection> _lines;
		readonly Lazy<IReadOnlyList<IToken>> _tokens;

		public TextSnapshot (ITextDocument document, int version, string text, ILexer lexer)
		{
			Document = document;
			Version = version;
			Text = text;
			_lexer = lexer;
			_lines = new (() => new LineCollection (text));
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

		sealed class Line (int index, int startOffset, string text) : ITextSnapshotLine
		{
			public int Index => index;
			public int StartOffset => startOffset;
			public int EndOffset => startOffset + text.Length;
			public string Text => text;
		}

		sealed class LineCollection : List<ITextSnapshotLine>, ITextSnapshotLineCollection
		{
			public LineCollection (string text)
			{
				int start = 0;
				for (int i = 0; i < text.Length; i++)
				{
					if (text[i] != '\r' && text[i] != '\n') continue;
					Add (new Line (Count, start, text.Substring (start, i - start)));
					if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
					start = i + 1;
				}
				Add (new Line (Count, start, text.Substring (start)));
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
