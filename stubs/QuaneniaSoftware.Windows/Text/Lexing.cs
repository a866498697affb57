// Stands in for the lexing part of the suite's text framework (QuaneniaSoftware.Text.Lexing, APS.Text.Wpf): tokens
// and the lexer that a language definition (.langdef) describes. Here the lexer is a list of regular expressions
// tried in order at each offset; the first that matches there (with a non-empty match) gives the token, and a
// character that no rule matches becomes a one-character "Text" token, so every offset is covered.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace QuaneniaSoftware.Text.Lexing
{
	public interface IToken
	{
		/// <summary>The token kind, as the language definition names it (e.g. "OpenCurlyBrace").</summary>
		string Key { get; }
		int StartOffset { get; }
		int EndOffset { get; }
		int Length { get; }
		TextRange TextRange { get; }
	}

	public interface ILexer
	{
		/// <summary>Splits the text into tokens that cover it from start to end.</summary>
		IReadOnlyList<IToken> Tokenize (string text);
	}

	public sealed class Token : IToken
	{
		public Token (string key, int startOffset, int endOffset)
		{
			Key = key;
			StartOffset = startOffset;
			EndOffset = endOffset;
		}

		public string Key { get; }
		public int StartOffset { get; }
		public int EndOffset { get; }
		public int Length => EndOffset - StartOffset;
		public TextRange TextRange => new (StartOffset, EndOffset);
		public override string ToString () => $"{Key} {TextRange}";
	}
}

namespace QuaneniaSoftware.Text.Lexing.Implementation
{
	/// <summary>A lexer made of (token key, pattern) rules, tried in the order given.</summary>
	public sealed class RegexLexer : ILexer
	{
		public const string DefaultTokenKey = "Text";

		readonly List<(string Key, Regex Pattern)> _rules = new ();

		/// <summary>Adds a rule. The pattern is matched only at the current offset; lookbehinds see the text before it.</summary>
		public void AddRule (string tokenKey, string pattern, bool ignoreCase = false)
		{
			var options = RegexOptions.Multiline | RegexOptions.CultureInvariant | (ignoreCase ? RegexOptions.IgnoreCase : 0);
			_rules.Add ((tokenKey, new Regex (@"\G(?:" + pattern + ")", options)));
		}

		public IReadOnlyList<IToken> Tokenize (string text)
		{
			var tokens = new List<IToken> ();
			int offset = 0, textStart = -1;

			while (offset < text.Length)
			{
				Match match = null;
				string key = null;
				foreach (var rule in _rules)
				{
					var m = rule.Pattern.Match (text, offset);
					if (m.Success && m.Length > 0)
					{
						match = m;
						key = rule.Key;
						break;
					}
				}

				if (match == null)
				{
					// Unmatched characters are joined into one default token.
					if (textStart < 0) textStart = offset;
					offset++;
					continue;
				}

				if (textStart >= 0)
				{
					tokens.Add (new Token (DefaultTokenKey, textStart, offset));
					textStart = -1;
				}
				tokens.Add (new Token (key, offset, offset + match.Length));
				offset += match.Length;
			}

			if (textStart >= 0)
				tokens.Add (new Token (DefaultTokenKey, textStart, offset));

			return tokens;
		}
	}
}
