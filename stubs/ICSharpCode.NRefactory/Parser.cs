// Stands in for NRefactory's lexer and parser (namespaces ICSharpCode.NRefactory and ICSharpCode.NRefactory.Parser),
// written from what the program's debugger calls: ParserFactory makes a C# lexer (tokens up to EOF) or a parser of
// one expression (the watch and evaluation expressions). Both read the text with Roslyn; the parser turns Roslyn's
// expression into NRefactory's syntax tree (ICSharpCode.NRefactory.Ast) and refuses syntax the tree has no node for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.NRefactory.Ast;
using ICSharpCode.NRefactory.Parser;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace ICSharpCode.NRefactory
{
	public enum SupportedLanguage { CSharp, VBNet }

	public static class ParserFactory
	{
		public static ILexer CreateLexer (SupportedLanguage language, TextReader textReader) =>
			language == SupportedLanguage.CSharp ? new CSharpLexer (textReader) : throw new NotSupportedException ("Only C# is supported.");

		public static IParser CreateParser (SupportedLanguage language, TextReader textReader) =>
			language == SupportedLanguage.CSharp ? new CSharpExpressionParser (textReader) : throw new NotSupportedException ("Only C# is supported.");
	}
}

namespace ICSharpCode.NRefactory.Parser
{
	public static class Tokens
	{
		public const int EOF = 0;
	}

	/// <summary>A token: its kind (Tokens.EOF at the end, else Roslyn's SyntaxKind), text and where it starts.</summary>
	public class Token
	{
		public readonly int kind;
		public readonly string val;
		public readonly Location Location;

		public Token (int kind, string val, Location location)
		{
			this.kind = kind;
			this.val = val;
			Location = location;
		}

		public override string ToString () => val;
	}

	/// <summary>A 1-based line and column.</summary>
	public readonly record struct Location (int Line, int Column);

	public interface ILexer : IDisposable
	{
		Token NextToken ();
	}

	public class Errors
	{
		public readonly List<string> Messages = new ();
		public int Count => Messages.Count;
		public string ErrorOutput => string.Join (Environment.NewLine, Messages);
	}

	public interface IParser : IDisposable
	{
		Errors Errors { get; }
		/// <summary>The expression that the text holds, or null with Errors filled when it holds none.</summary>
		Expression ParseExpression ();
	}

	class CSharpLexer : ILexer
	{
		readonly IEnumerator<SyntaxToken> _tokens;

		public CSharpLexer (TextReader reader) => _tokens = SyntaxFactory.ParseTokens (reader.ReadToEnd ()).GetEnumerator ();

		public Token NextToken ()
		{
			if (!_tokens.MoveNext () || _tokens.Current.IsKind (SyntaxKind.EndOfFileToken))
				return new Token (Tokens.EOF, "", default);

			var t = _tokens.Current;
			var pos = t.GetLocation ().GetLineSpan ().StartLinePosition;
			return new Token ((int)t.Kind (), t.Text, new Location (pos.Line + 1, pos.Character + 1));
		}

		public void Dispose () => _tokens.Dispose ();
	}

	class CSharpExpressionParser : IParser
	{
		readonly string _text;

		public CSharpExpressionParser (TextReader reader) => _text = reader.ReadToEnd ();

		public Errors Errors { get; } = new ();

		public Expression ParseExpression ()
		{
			var syntax = SyntaxFactory.ParseExpression (_text);
			Errors.Messages.AddRange (syntax.GetDiagnostics ().Where (d => d.Severity == DiagnosticSeverity.Error).Select (d => d.GetMessage ()));
			if (Errors.Count > 0) return null;
			try
			{
				return Convert (syntax);
			}
			catch (NotSupportedException ex)
			{
				Errors.Messages.Add (ex.Message);
				return null;
			}
		}

		static Expression Convert (ExpressionSyntax e) => e switch
		{
			IdentifierNameSyntax id => new IdentifierExpression (id.Identifier.ValueText),
			ThisExpressionSyntax => new ThisReferenceExpression (),
			LiteralExpressionSyntax lit => new PrimitiveExpression (lit.Token.Value, lit.Token.Text),
			ParenthesizedExpressionSyntax p => new ParenthesizedExpression (Convert (p.Expression)),
			MemberAccessExpressionSyntax { RawKind: (int)SyntaxKind.SimpleMemberAccessExpression, Name: IdentifierNameSyntax name } m =>
				new MemberReferenceExpression (Convert (m.Expression), name.Identifier.ValueText),
			InvocationExpressionSyntax inv => new InvocationExpression (Convert (inv.Expression), ConvertArguments (inv.ArgumentList.Arguments)),
			ElementAccessExpressionSyntax ea => new IndexerExpression (Convert (ea.Expression), ConvertArguments (ea.ArgumentList.Arguments)),
			PrefixUnaryExpressionSyntax u when UnaryOperators.TryGetValue (u.Kind (), out var op) => new UnaryOperatorExpression (Convert (u.Operand), op),
			BinaryExpressionSyntax b when BinaryOperators.TryGetValue (b.Kind (), out var op) => new BinaryOperatorExpression (Convert (b.Left), op, Convert (b.Right)),
			_ => throw new NotSupportedException ("Unsupported expression syntax: " + e)
		};

		static List<Expression> ConvertArguments (SeparatedSyntaxList<ArgumentSyntax> args) =>
			args.Select (a => a.RefKindKeyword.IsKind (SyntaxKind.None) && a.NameColon == null ? Convert (a.Expression) : throw new NotSupportedException ("Unsupported argument: " + a)).ToList ();

		static readonly Dictionary<SyntaxKind, UnaryOperatorType> UnaryOperators = new ()
		{
			[SyntaxKind.UnaryMinusExpression] = UnaryOperatorType.Minus,
			[SyntaxKind.UnaryPlusExpression] = UnaryOperatorType.Plus,
			[SyntaxKind.LogicalNotExpression] = UnaryOperatorType.Not,
			[SyntaxKind.BitwiseNotExpression] = UnaryOperatorType.BitNot,
		};

		static readonly Dictionary<SyntaxKind, BinaryOperatorType> BinaryOperators = new ()
		{
			[SyntaxKind.AddExpression] = BinaryOperatorType.Add,
			[SyntaxKind.SubtractExpression] = BinaryOperatorType.Subtract,
			[SyntaxKind.MultiplyExpression] = BinaryOperatorType.Multiply,
			[SyntaxKind.DivideExpression] = BinaryOperatorType.Divide,
			[SyntaxKind.ModuloExpression] = BinaryOperatorType.Modulus,
			[SyntaxKind.EqualsExpression] = BinaryOperatorType.Equality,
			[SyntaxKind.NotEqualsExpression] = BinaryOperatorType.InEquality,
			[SyntaxKind.LessThanExpression] = BinaryOperatorType.LessThan,
			[SyntaxKind.LessThanOrEqualExpression] = BinaryOperatorType.LessThanOrEqual,
			[SyntaxKind.GreaterThanExpression] = BinaryOperatorType.GreaterThan,
			[SyntaxKind.GreaterThanOrEqualExpression] = BinaryOperatorType.GreaterThanOrEqual,
			[SyntaxKind.LogicalAndExpression] = BinaryOperatorType.LogicalAnd,
			[SyntaxKind.LogicalOrExpression] = BinaryOperatorType.LogicalOr,
			[SyntaxKind.BitwiseAndExpression] = BinaryOperatorType.BitwiseAnd,
			[SyntaxKind.BitwiseOrExpression] = BinaryOperatorType.BitwiseOr,
			[SyntaxKind.ExclusiveOrExpression] = BinaryOperatorType.ExclusiveOr,
		};

		public void Dispose () { }
	}
}
