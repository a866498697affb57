/*
 * Shrinks C# source to a size budget around a caret and returns the text before and after the
 * caret. The constructor reparses the tree with a marker comment inserted at the caret. Apply then
 * runs four rewriters in a fixed order. The first passes trivia through StripDisabledTrivia. The
 * second removes private members of types outside a narrow window, the third outlines members
 * outside a wider window, and the fourth drops long comments. The windows are recomputed from the
 * marker after each pass, because every pass shifts offsets. If the text still exceeds the hard
 * limit, a slice centred on the marker is cut, and the result is split at the marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using static Microsoft.CodeAnalysis.CSharp.SyntaxKind;
using static Microsoft.CodeAnalysis.CSharp.SyntaxFactory;
using TextChange = Microsoft.CodeAnalysis.Text.TextChange;

namespace LINQPad.UI.AI;

partial class CSharpSourceFilter(bool automatic, SyntaxTree tree, int caretOffset, int softCharLimit, int hardCharLimit)
{
	/// <summary>
	/// Because the marker is a block comment, inserting it leaves the parse unchanged. It spans one
	/// line, so StripLongCommentRewriter keeps it even at a limit of 1, and its position can be
	/// found again after each rewrite.
	/// </summary>
	static readonly string Marker = "/*⟪‼⟫*/";

	public readonly bool Automatic = automatic;

	/// <summary>
	/// Reset from the marker's position in the current text whenever the window is recomputed, so
	/// it always refers to the rewritten tree rather than the original input.
	/// </summary>
	int _caretOffset = caretOffset;
	/// <summary>
	/// _focus is the wide window used for body outlining and comment stripping; _narrowFocus is the
	/// smaller window inside which types keep their private members.
	/// </summary>
	TextSpan _focus, _narrowFocus;

	public static readonly bool UseTabs = true;

	SyntaxNode _root = InsertMultilineCommentAtOffset(tree, caretOffset, Marker).GetRoot();
/// <summary>
/// This is extracted out into its own method to allow it to be called if <see cref="_caretOffset"/> and <see cref="_root"/> are mutated.
/// </summary>
	void		CalcInitialSpan()
	{
		// Re-locates the caret as the marker's index in the current full text, since earlier
		// rewrites may have removed text before it.
		_caretOffset = FindExactMultilineCommentOffset(_root, Marker) ?? 0;
		// The wide window takes 30% of the soft limit before the caret and 20% after, clamped to
		// the text. Example: limit 10000, caret 5000 gives 2000..7000.
		int start = Math.Max(0, _caretOffset - softCharLimit * 3 / 10);
		int end = Math.Min(_root.FullSpan.Length, _caretOffset + softCharLimit * 2 / 10);
		this._focus = new TextSpan(start, end - start);

		// Automatic mode divides by 50 instead of 20, narrowing to 6% before and 4% after.
		// Example: limit 10000, caret 5000 gives 4400..5400 automatic, 3500..6000 otherwise.
		start = Math.Max(0, _caretOffset - softCharLimit * 3 / (Automatic ? 50 : 20));
		end = Math.Min(_root.FullSpan.Length, _caretOffset + softCharLimit * 2 / (Automatic ? 50 : 20));
		this._narrowFocus = new TextSpan(start, end - start);
	}

	/// <summary>
	/// Returns (text before caret, text after caret) with the marker removed. Each rewrite replaces
	/// _root, and CalcInitialSpan must run before each one so its span matches the tree it visits.
	/// </summary>
	public (string, string) Apply()
	{
		CalcInitialSpan();
		_root = new StripUnusedRewriter(_focus).Visit(_root);
		CalcInitialSpan();
		_root = new StripPrivateRewriter(_narrowFocus).Visit(_root);
		CalcInitialSpan();
		_root = new StripBodyRewriter(_focus).Visit(_root);
		CalcInitialSpan();
		_root = new StripLongCommentRewriter(_focus, Automatic ? 1 : 5).Visit(_root);

		var fullText = _root.ToFullString();

		// If we're still over our limit, just slice out whatever fits in the limit, centered to caretOffset.

		if (fullText.Length > hardCharLimit)
		{
			CalcInitialSpan();
			// Half the hard limit is taken on each side of the caret. Example: limit 4000, caret
			// 10000 gives start 8000 and end 12000.
			var start = Math.Max(0, _caretOffset - hardCharLimit / 2);
			
			// Moves the start back to a line break so the prefix does not begin mid-line, which
			// makes the slice slightly longer than the hard limit.
			start = FindPrevLineBreak(fullText, start);

			// The end is clamped to the length of the unsliced text.
			var end   = Math.Min(_root.FullSpan.Length, _caretOffset + hardCharLimit / 2);
			fullText = fullText[start..end];
		}

		// Searched again because slicing shifts the marker's index.
		var markerStart = fullText.IndexOf(Marker, StringComparison.Ordinal);

		return (fullText[..markerStart], fullText[(markerStart + Marker.Length)..]);
	}

	/// <summary>
	/// Walks backwards from offset and returns the index of the nearest '\n' (so the slice starts
	/// with that newline) or 0.
	/// </summary>
	internal static int FindPrevLineBreak(string s, int offset)
	{
		int iter = 0;
		int pos = offset;

		while (true)
		{
			// After about 1000 steps without a line break it gives up and returns the original
			// offset, bounding the cost on very long lines.
			if (iter++ > 1000) return offset; // failsafe

			if (pos is 0 || s[pos] is '\n') return pos;

			pos--;
		}
	}

	/// <summary>
	/// Inserts the comment as a zero-length text change at offset and reparses using the tree's own
	/// parse options, so language-version settings carry over.
	/// </summary>
	public static SyntaxTree InsertMultilineCommentAtOffset(SyntaxTree syntaxTree, int offset, string commentText)
	{
		var sourceText = syntaxTree.GetText();
		var root = syntaxTree.GetRoot();

		// Create a new source text with the comment added at the specified offset
		sourceText = sourceText.WithChanges(new TextChange(new TextSpan(offset, 0), commentText));

		// Return the new syntax tree
		return CSharpSyntaxTree.ParseText(sourceText, syntaxTree.Options as CSharpParseOptions);
	}

	/// <summary>
	/// Searches the full text, including trivia, so the offset is comparable with FullSpan
	/// positions.
	/// </summary>
	public static int? FindExactMultilineCommentOffset(SyntaxNode root, string exactCommentText)
	{
		var description = root.ToFullString();
		return description.IndexOf(exactCommentText);
	}

	/// <summary>
	/// Nodes outside the focus are reduced to declarations. Members touching the focus are kept
	/// unchanged. Other nodes, such as types and namespaces that touch the focus, are descended
	/// into so that each of their members is judged separately.
	/// </summary>
	class StripBodyRewriter(TextSpan focus) : CSharpSyntaxRewriter
	{
		public override SyntaxNode Visit(SyntaxNode node)
		{
			if (node is null) return null;

			// FullSpan includes trivia, so a member whose leading comments reach into the focus is
			// also kept whole.
			if (!node.FullSpan.IntersectsWith(focus))
				return Outline(node);

			if (node is BaseMethodDeclarationSyntax or BaseFieldDeclarationSyntax or BasePropertyDeclarationSyntax or DelegateDeclarationSyntax or EnumMemberDeclarationSyntax) return node;

			return base.Visit(node);
		}

		/// <summary>
		/// Methods, constructors, destructors and operators lose their bodies and end in a
		/// semicolon, like abstract declarations. Unlisted nodes fall back to base.Visit, which
		/// visits their children through Visit again.
		/// </summary>
		SyntaxNode Outline(SyntaxNode node)
		{
			return node switch
			{
				FieldDeclarationSyntax field => StripLongInitializers(field),
				MethodDeclarationSyntax md => md.WithBody(null).WithExpressionBody(null)
					.WithoutTrailingTrivia().WithParameterList(md.ParameterList.WithoutTrailingTrivia()).WithSemicolonToken(Token(SemicolonToken))
					.WithTrailingTrivia(TriviaList(LineFeed)),
				ConstructorDeclarationSyntax cs => cs.WithBody(null).WithExpressionBody(null)
					.WithoutTrailingTrivia().WithParameterList(cs.ParameterList.WithoutTrailingTrivia()).WithSemicolonToken(Token(SemicolonToken))
					.WithTrailingTrivia(TriviaList(LineFeed)),
				DestructorDeclarationSyntax dds => dds.WithBody(null)
					.WithoutTrailingTrivia().WithSemicolonToken(Token(SemicolonToken)).WithTrailingTrivia(TriviaList(LineFeed)),
				OperatorDeclarationSyntax ods => ods.WithBody(null).WithExpressionBody(null)
					.WithoutTrailingTrivia().WithSemicolonToken(Token(SemicolonToken)).WithTrailingTrivia(TriviaList(LineFeed)),
				ConversionOperatorDeclarationSyntax cods => cods.WithBody(null).WithExpressionBody(null)
					.WithoutTrailingTrivia().WithSemicolonToken(Token(SemicolonToken)).WithTrailingTrivia(TriviaList(LineFeed)),
				PropertyDeclarationSyntax pds => OutlinePropertyLike(pds),
				IndexerDeclarationSyntax ids => OutlinePropertyLike(ids),
				EventDeclarationSyntax eds => OutlinePropertyLike(eds),
				AccessorDeclarationSyntax adds =>
					adds.WithBody(null).WithExpressionBody(null).WithSemicolonToken(Token(SemicolonToken)).WithTrailingTrivia(TriviaList(LineFeed)),
				BlockSyntax => Block().WithTrailingTrivia(TriviaList(LineFeed)),
				_ => base.Visit(node),
			};
		}

		/// <summary>
		/// Accessor bodies are dropped, so a property renders as { get; set; }. Expression-bodied
		/// properties and indexers are rewritten into a get accessor.
		/// </summary>
		BasePropertyDeclarationSyntax OutlinePropertyLike(BasePropertyDeclarationSyntax node)
		{
			var accessors = SyntaxFactory.List<AccessorDeclarationSyntax>();

			if (node.AccessorList is { } acl)
			{
				foreach (var a in acl.Accessors)
					accessors = accessors.Add(a.WithBody(Ellipses()).WithExpressionBody(null).WithSemicolonToken(Token(SemicolonToken)));
			}
			
			if (node is PropertyDeclarationSyntax pds)
			{
				// Uses the same 50-character threshold as IsLong. The semicolon is cleared because
				// it belongs to the initializer.
				if (pds.Initializer is { } && pds.Initializer.ToString().Length > 50)
				{
					pds = pds.WithInitializer(null).WithSemicolonToken(default);
				}
				
				if (pds.ExpressionBody is not null)
				{
					pds = pds.WithExpressionBody(null).WithSemicolonToken(pds.Initializer is { } ? Token(SemicolonToken) : default);
					accessors = accessors.Add(AccessorDeclaration(GetAccessorDeclaration).WithBody(Ellipses()).WithSemicolonToken(Token(SemicolonToken)));
				}
				
				// Get some space after the identifier in case it has an initializer stripped from it
				node = pds.WithIdentifier(pds.Identifier.WithTrailingTrivia(new SyntaxTriviaList(Space)));
			}

			if (node is IndexerDeclarationSyntax ids)
			{
				if (ids.ExpressionBody is not null)
				{
					ids = ids.WithExpressionBody(null).WithSemicolonToken(default);
					accessors = accessors.Add(AccessorDeclaration(GetAccessorDeclaration).WithBody(Ellipses()).WithSemicolonToken(Token(SemicolonToken)));
				}

				node = ids.WithParameterList(ids.ParameterList.WithTrailingTrivia(new SyntaxTriviaList(Space)));
			}

			// With no accessors to rebuild, the node is returned with only the changes above.
			if (accessors.Count is 0) return node;

			var accessorList = node.AccessorList is null ? AccessorList(accessors) : node.AccessorList.WithAccessors(accessors);

			// Removes all whitespace and newlines inside the accessor list so it prints on one
			// line.
			accessorList = (AccessorListSyntax)new StripTriviaRewriter().Visit(accessorList);

			node = node.WithAccessorList(accessorList).WithTrailingTrivia(LineFeed);

			return node;
		}

		BlockSyntax Ellipses() => null;

		class StripTriviaRewriter : CSharpSyntaxRewriter
		{
			public override SyntaxToken VisitToken(SyntaxToken token) => token.WithoutTrivia();
		}

		/// <summary>
		/// Drops only the initializers that are too long, keeping each declarator and the original
		/// separators, so int a = 1, b = &lt;long&gt;; becomes int a = 1, b;.
		/// </summary>
		static FieldDeclarationSyntax StripLongInitializers(FieldDeclarationSyntax field)
		{
			var variables = field.Declaration.Variables.Select(v => v.Initializer is { } init && IsLong(init) ? v.WithInitializer(null) : v).ToArray();

			var declarations = field.Declaration.WithVariables(SeparatedList(variables, field.Declaration.Variables.GetSeparators()));

			return field.WithDeclaration(declarations).WithTrailingTrivia(TriviaList(LineFeed));
		}

		/// <summary>
		/// ToString excludes surrounding trivia, so the 50 characters count the '=' and the
		/// expression only.
		/// </summary>
		internal static bool IsLong(EqualsValueClauseSyntax init) => init.ToString().Length > 50;
	}

	/// <summary>
	/// The false passed to the base class stops the rewriter from visiting inside structured trivia
	/// such as doc comments.
	/// </summary>
	class StripPrivateRewriter(TextSpan focus) : CSharpSyntaxRewriter(false)
	{
		public override SyntaxNode Visit(SyntaxNode node)
		{
			if (node is null) return null;

			// A type touching the narrow focus is returned without descending, so its nested types
			// also keep their private members.
			if (node is BaseTypeDeclarationSyntax typeDecl)
			{
				if (node.FullSpan.IntersectsWith(focus))
					return node; // this input type is big enough we'll want to expand it to get to the narrow focus node

				return StripPrivates(typeDecl);
			}

			return base.Visit(node);
		}

		SyntaxNode StripPrivates(BaseTypeDeclarationSyntax node)
		{
			// Only direct members count. Members with no modifier, which default to private, are
			// removed. `private protected` is kept because it contains `protected`.
			// Enum and interface members are public without modifiers, so these are kept whole.
			if (node is EnumDeclarationSyntax or InterfaceDeclarationSyntax) return node;
			// Members marked private, file or given no accessibility modifier match this filter.
			// Nested types are judged the same way.
			var privates = node.ChildNodes()
				.OfType<MemberDeclarationSyntax>()
				.Where(m => !m.Modifiers.Any(a => a.Text is "public" or "internal" or "protected")).ToArray();

			// KeepEndOfLine leaves line breaks in place, and KeepUnbalancedDirectives keeps
			// #if/#endif pairs intact when a member between them is removed.
			node = node.RemoveNodes(privates, SyntaxRemoveOptions.KeepUnbalancedDirectives | SyntaxRemoveOptions.KeepEndOfLine);

			return node;
		}
	}

	partial class StripUnusedRewriter(TextSpan focus) : CSharpSyntaxRewriter(false)
	{
		/// <summary>
		/// Runs over every token, whatever the focus, and passes its leading and trailing trivia
		/// through StripDisabledTrivia.
		/// </summary>
		public override SyntaxToken VisitToken(SyntaxToken token)
		{
			token = base.VisitToken(token); // Visit the nodes of the token

			var triviaList = StripDisabledTrivia(token.LeadingTrivia);
			var trailingTriviaList = StripDisabledTrivia(token.TrailingTrivia);

			return token.WithLeadingTrivia(triviaList).WithTrailingTrivia(trailingTriviaList);
		}
	}

	/// <summary>
	/// MaxCommentLines is 1 in automatic mode and 5 otherwise.
	/// </summary>
	class StripLongCommentRewriter(TextSpan focus, int maxCommentLines) : CSharpSyntaxRewriter(false)
	{
		public int MaxCommentLines = maxCommentLines;

		public override SyntaxToken VisitToken(SyntaxToken token)
		{
			// Tokens whose trivia reaches into the focus keep all their comments.
			if (token.FullSpan.IntersectsWith(focus) is true) return token;

			var leading = Strip(token.LeadingTrivia);
			var trailing = Strip(token.TrailingTrivia);

			return token.WithLeadingTrivia(leading).WithTrailingTrivia(trailing);
		}

		/// <summary>Removes long multi-line comments (> <see cref="MaxCommentLines"/> lines) from a token’s trivia.</summary>
		SyntaxTriviaList Strip(SyntaxTriviaList triviaList)
		{
			// Trivia is copied in order. Runs of // lines, newlines and whitespace are buffered
			// and judged as a whole, and a run is flushed at each other trivia and at the end.
			var output = new List<SyntaxTrivia>();

			var runBuffer = new List<SyntaxTrivia>(); // holds // and /// lines
			int runLineCount = 0;
			int runCommentLn = 0;
			bool inRun = false;

			foreach (var trivia in triviaList)
			{
				if (IsMultiLineComment(trivia))
				{
					FlushRun();

					if (LineCount(trivia) <= MaxCommentLines)
						output.Add(trivia);
					// skip the comment
				}
				else if (IsSingleLineCommentOrBlank(trivia))
				{
					// A whitespace-only run has a line count of 0, so indentation alone is always
					// kept.
					inRun = true;
					runBuffer.Add(trivia);

					if (trivia.IsKind(SingleLineCommentTrivia)) runCommentLn++;
					if (trivia.IsKind(EndOfLineTrivia)) runLineCount++;
					// A `///` block is one trivia that carries its own line ends, so each of them counts as a line.
					if (trivia.IsKind(SingleLineDocumentationCommentTrivia)) { var docLines = Math.Max(1, trivia.ToFullString().Count(c => c == '\n')); runCommentLn += docLines; runLineCount += docLines; }
				}
				else
				{
					FlushRun();
					output.Add(trivia);
				}
			}

			FlushRun(); // leftover

			return TriviaList(output);

			static bool IsSingleLineCommentOrBlank(SyntaxTrivia t) => t.IsKind(SingleLineCommentTrivia)
				|| t.IsKind(SingleLineDocumentationCommentTrivia) || t.IsKind(EndOfLineTrivia) || t.IsKind(WhitespaceTrivia);

			static bool IsMultiLineComment(SyntaxTrivia t) => t.IsKind(MultiLineCommentTrivia) || t.IsKind(MultiLineDocumentationCommentTrivia);
			static int LineCount(SyntaxTrivia t) => t.ToFullString().Count(c => c == '\n') + 1;
			void FlushRun()
			{
				if (!inRun) return;

				// A run that is too long is discarded except for its last whitespace, which keeps
				// the indentation before the token. Example: three // lines, each followed by a
				// newline, count 3 and are dropped at a limit of 1.
				if (runLineCount <= MaxCommentLines) output.AddRange(runBuffer);
				else if (runBuffer.Count > 0 && runBuffer[^1].IsKind(WhitespaceTrivia)) output.Add(runBuffer[^1]);
	
				runBuffer.Clear();
				runLineCount = runCommentLn = 0;
				inRun = false;
			}
		}
	}
}
