/*
 * Builds one editor text change that loosens the accessibility of members in the active query when
 * the compilation reports CS0122 errors. It takes the semantic data from the compiler's parsed
 * program and follows each such diagnostic to the symbol it names. It then finds that symbol's
 * member declaration in the active query and maps the modifier span to editor offsets. Each span
 * is replaced with the text that RemovePrivateFrom produces, all in one change.
 */
using System;
using System.Linq;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Implementation;
using LINQPad.ExecutionModel;
using LINQPad.LanguageServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using TextSpan = Microsoft.CodeAnalysis.Text.TextSpan;
using TextRange = QuaneniaSoftware.Text.TextRange;

namespace LINQPad.UI.AI {
	internal partial class AIAgent {
		/// <summary>
		/// The errors array only decides whether to run at all, since the diagnostics are reread
		/// from the whole compilation; null means there is nothing to apply.
		/// </summary>
		private ITextChange GetAutoFixErrorChanges (CSharpQueryCompiler compiler, ICodeDocument doc, (TextPosition start, SourceDiagnostic error) []errors)
		{
			if (!errors.Any() || compiler == null) return null;

			// SemanticDataIfReady is null until semantic analysis is available, so the fix is
			// skipped rather than waited for.
			var semanticData = ((RoslynProgram)compiler.ParseResults.Program)?.SemanticDataIfReady;
			if (semanticData == null) return null;

			var allErrors = semanticData.Compilation.GetDiagnosticsEx ();

			// Find all modifiers that need changing
			var newMods = (
				from d in allErrors
				where d.Id == "CS0122" && d.Location.IsInSource		// CS0122 is inaccessible due to protection level
				let mappedError = d.Location.GetMappedLineSpan ()
				where mappedError.IsActiveLINQPadQuery ()
				let errorToken = d.Location.SourceTree.GetRoot ().FindToken (d.Location.SourceSpan.Start)
				let symbol = semanticData.Compilation.GetSemanticModel (errorToken.SyntaxTree).GetSymbolInfo (errorToken.Parent).Symbol
				where symbol != null
				where symbol.DeclaredAccessibility is Microsoft.CodeAnalysis.Accessibility.Private or Microsoft.CodeAnalysis.Accessibility.Protected
				let location = symbol.Locations.FirstOrDefault (l => l.Kind == LocationKind.SourceFile && l.IsInSource)
				where location != null
				let mappedDefn = location.GetMappedLineSpan ()
				where mappedDefn.IsActiveLINQPadQuery ()
				where symbol.IsDefinition && symbol.DeclaringSyntaxReferences.Length == 1
				let syntaxReference = symbol.DeclaringSyntaxReferences [0]
				let target = syntaxReference.GetSyntax ()
				let memberDeclaration = target.AncestorsAndSelf (false).Take (3).OfType<MemberDeclarationSyntax> ().FirstOrDefault ()
				where memberDeclaration != null && syntaxReference.SyntaxTree.GetLineSpan (memberDeclaration.Span).StartLinePosition.Line == syntaxReference.SyntaxTree.GetLineSpan (target.Span).StartLinePosition.Line
				let modifiers = memberDeclaration.Modifiers
				where !modifiers.Any (SyntaxKind.OverrideKeyword)
				let noExistingModifiers = modifiers.Count == 0
				let modifierSpan = noExistingModifiers ? new TextSpan (memberDeclaration.SpanStart, 0) : modifiers.Span
				let editorModifierSpan = syntaxReference.SyntaxTree.GetMappedLineSpan (modifierSpan) is { IsValid: true } mappedSpan
					? new TextRange (
						doc.CurrentSnapshot.PositionToOffset (new TextPosition (mappedSpan.StartLinePosition.Line, mappedSpan.StartLinePosition.Character)),
						doc.CurrentSnapshot.PositionToOffset (new TextPosition (mappedSpan.EndLinePosition.Line, mappedSpan.EndLinePosition.Character)))
					: (TextRange?) null
				where editorModifierSpan.HasValue
				let newModifiers = RemovePrivateFrom (modifiers)
				orderby editorModifierSpan.Value.StartOffset
				select new {
					// Distinct compares range, new text and name together, so a member referenced
					// by several CS0122 errors gets a single edit; a member with no modifiers gets
					// a zero-length insert whose trailing space keeps the new text apart from the
					// next token.
					EditorRange = editorModifierSpan.Value,
					NewModifiers = newModifiers.ToString () + (noExistingModifiers ? " " : ""),
					symbol.Name
				})
				.Distinct ()
				.ToArray ();

			// No qualifying member remained after the filters, such as symbols declared outside
			// the active query, partial declarations or overrides.
			if (newMods.Length == 0) return null;

			Log?.Log ("C# AutoFix", $"Applying C# accessibility autofix on {string.Join(", ", newMods.Select (m => m.Name))}");
			// The edits were sorted by start offset above, in line with the sequential
			// offset-delta option requested here.
			var output = doc.CreateTextChange (TextChangeTypes.Custom, new TextChangeOptions { OffsetDelta = TextChangeOffsetDelta.SequentialOnly });
			foreach (var match in newMods)
				output.ReplaceText (match.EditorRange.StartOffset, match.EditorRange.Length, match.NewModifiers);
			return output;
		}
	}
}
