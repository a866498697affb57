/*
 * Turns compiler diagnostics into editor diffs that rewrite the access modifiers of the diagnosed
 * symbols' member declarations. Each diagnostic's start token is resolved to a symbol, then to its
 * first declaring syntax and the enclosing member declaration, whose modifier span becomes the
 * edit target. Local functions map that syntax span into the editor's current snapshot, and any
 * span that cannot be mapped is dropped. Fixes are ordered by offset and deduplicated by symbol
 * name, and each becomes one diff.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using QuaneniaSoftware.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using LINQPad.LanguageServices.RoslynProgram;

namespace LINQPad.UI.AI;

partial class AIAgent
{
	List<Diff> GenerateModifiersDiffs (IEnumerable<Diagnostic> diagnostics, RoslynSemanticData semanticData, ICodeDocument doc)
	{
		// Take(3) limits the member search to the declared node and two ancestors, and members
		// already marked public are skipped. With no modifiers, a zero-width span at the
		// declaration start is replaced and a trailing space is added, so "void F()" gains a
		// prefix followed by " ". Because ordering precedes DistinctBy, the lowest-offset fix per
		// name is kept.
		var fixes =
			(from diagnostic in diagnostics
			 let token = semanticData.Root.FindToken (diagnostic.Location.SourceSpan.Start)
			 let symbol = GetSymbolAtToken (semanticData.SemanticModel, token, false, true, false)
			 where symbol != null
			 let syntaxReference = symbol.DeclaringSyntaxReferences.FirstOrDefault()
			 where syntaxReference != null
			 let target = syntaxReference.GetSyntax()
			 // It only makes sense to change the access modifier for members
			 let memberDeclaration = target.AncestorsAndSelf()
				.Take(3)
				.OfType<MemberDeclarationSyntax>()
				.FirstOrDefault()
			 // The member declaration must start on the same line as the declared name
			 where memberDeclaration != null
				&& syntaxReference.SyntaxTree.GetLineSpan (memberDeclaration.Span).StartLinePosition.Line
					== syntaxReference.SyntaxTree.GetLineSpan (target.Span).StartLinePosition.Line
			 let modifiers = memberDeclaration.Modifiers
			 where !modifiers.Any (m => m.IsKind (SyntaxKind.PublicKeyword))
			 let noExistingModifiers = modifiers.Count == 0
			 let modifiersSpan = noExistingModifiers
				? new TextSpan (memberDeclaration.SpanStart, 0)
				: modifiers.Span
			 let editorModifierSpan = ToEditorRange (modifiersSpan)
			 where editorModifierSpan.HasValue
			 let newModifiers = ToPublicModifiers (modifiers)
			 orderby editorModifierSpan.Value.StartOffset
			 select new
			 {
				 Range = editorModifierSpan.Value,
				 Replacement = newModifiers.ToString() + (noExistingModifiers ? " " : ""),
				 symbol.Name
			 })
			.DistinctBy (m => m.Name);

		var diffs = new List<Diff>();
		foreach (var fix in fixes)
			diffs.Add (new Diff ("Update access modifiers: " + fix.Name, false, fix.Range, fix.Replacement));

		return diffs;

		TextRange? ToEditorRange (TextSpan input)
		{
			// Spans ending beyond the syntax root are rejected.
			if (input.End > semanticData.Root.Span.End) return null;

			var mappedSpan = semanticData.SyntaxTree.GetMappedLineSpan (input);
			// Mapped spans that carry a path are kept only when they belong to the active query.
			if (mappedSpan.Path != null && !mappedSpan.IsActiveLINQPadQuery()) return null;

			return MappedSpanToRange (mappedSpan);
		}

		TextRange? MappedSpanToRange (FileLinePositionSpan mappedSpan)
		{
			int startLine = mappedSpan.Span.Start.Line;
			// Start lines at or above this bound, negative, or past the snapshot's line count
			// yield no range.
			if (startLine >= 1000000) return null;
			if (startLine < 0 || startLine >= doc.CurrentSnapshot.Lines.Count) return null;

			int startOffset = doc.CurrentSnapshot.PositionToOffset (new TextPosition (startLine, mappedSpan.Span.Start.Character));
			if (startOffset < 0) return null;

			var end = new TextPosition (mappedSpan.Span.End.Line, mappedSpan.Span.End.Character);
			// The end line must also exist in the current snapshot before converting to an offset.
			if (end.Line >= doc.CurrentSnapshot.Lines.Count) return null;

			int endOffset = doc.CurrentSnapshot.PositionToOffset (end);
			return new TextRange (startOffset, endOffset);
		}
	}
}
