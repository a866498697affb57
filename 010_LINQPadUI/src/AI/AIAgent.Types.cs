/*
 * Defines the prompt model and small helpers for the AI agent. A Prompt holds a SystemPrompt, a
 * UserPrompt and a list of follow-up chat messages. Each section of those prompts is a PromptItem
 * that joins its chunks into a headed block and drops out entirely when blank. The remaining
 * helpers format errors against a text snapshot, explain the cursor or selection markers in the
 * system prompt, make modifier lists public, resolve symbols for syntax tokens, cut matched ranges
 * out of text, and trim a diff to its first hunk.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneniaSoftware.Text;
using LINQPad.AI;
using LINQPad.Patcher;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace LINQPad.UI.AI;

partial class AIAgent
{
    public record  NewCode (string Code, string Explanation);

    public record  Diff(
        PatchOutput  Patch,
        string       Explanation,
        string[]?    RawDiffs = null,
        string?      StructuralDiffError = null);
    
    /// <summary>
    /// Reports streaming progress: a count of newly received characters plus optional thinking text
    /// and step label.
    /// </summary>
    public record  MessageProgress(int NewCharCount, string? ThinkingText, string? NewStep);

    class Prompt
    {
        public readonly SystemPrompt       System;
        public readonly UserPrompt         User;
        /// <summary>
        /// Unlike System and User, this field is not readonly, so the whole list can be replaced as
        /// well as appended to.
        /// </summary>
        public List<ChatMessage> Followup;

        public Prompt(bool isSql)
        {
            System = new ();
            User = new(isSql);
            Followup = new();
        }
        /// <summary>
        /// Debug-style dump that puts a banner line before the system prompt, the user prompt and
        /// each follow-up message, labelled with that message's role.
        /// </summary>
        public override string ToString() => $"SYSTEM=======================================\n{System}\n\nUSER=======================================\n{User}\n\n" +
                                             string.Join("\n", Followup.Select(m => $"{m.Role}=======================================\n\n{m.Text}\n\n"));
    }
    class SystemPrompt
    {
        /// <summary>
        /// The second argument is the separator placed between an item's chunks; Intro has no
        /// heading, so its text is emitted without a "#" line.
        /// </summary>
        public readonly PromptItem  
            Intro = new (null, " "),
            SpecialTokens = new ("Special Tokens", "\n\n"),
            Input = new ("Input", "\n\n"),
            Output = new ("Output", "\n\n"),
            Checklist = new ("Pre-output Checklist (verify before responding)", "\n");
        
        
        /// <summary>
        /// Trim strips the trailing blank lines that the last non-empty item leaves behind.
        /// </summary>
        public override string ToString() => (Intro.ToString() + SpecialTokens + Input + Output + Checklist).Trim();
    }
    class UserPrompt
    {
        public readonly PromptItem 
           Samples                    ,
           TypedDataContext           ,
           NamespaceImports           ,
           NuGetPackages              ,
           Code                       ,
           Errors                     ,
           SpecialNotes               ,
           UserInstructions ,           
           FinalMessage;
        
        /// <summary>
        /// Sections are concatenated in this fixed order, and empty sections contribute nothing
        /// because PromptItem returns "" for them.
        /// </summary>
        public override string ToString() => (Samples.ToString() + TypedDataContext + NamespaceImports + NuGetPackages + Code + Errors + SpecialNotes + UserInstructions + FinalMessage).Trim();
        
        /// <summary>
        /// Omits Code, UserInstructions and FinalMessage, and is not trimmed, so the trailing blank
        /// lines of the last non-empty section remain.
        /// </summary>
        public string ToStringForChatExport() => Samples.ToString() + TypedDataContext + NamespaceImports + NuGetPackages + Errors + SpecialNotes;

        public UserPrompt(bool isSql)
        {
            Samples = new ("Sample Content", "\n\n");
            // The heading depends on isSql, while the newline separator is the same for both
            // kinds.
            TypedDataContext = new (isSql ? "Database Schema" : "Typed Data Context", "\n");
            NamespaceImports = new ("Implicit Namespace Imports (NOT part of script text)", "\n\n");
            NuGetPackages = new ("NuGet Packages", "\n");
            // Code chunks are joined with a single space rather than newlines.
            Code = new ("LINQPad Script" + (isSql ? " (SQL)" : ""), " ");
            Errors = new ("Errors", "\n\n");
            SpecialNotes = new ("Special Notes", " ");
            UserInstructions = new ("User Instructions", " ");
            FinalMessage = new (null, " ");
        }
    }
    class PromptItem(string? heading, string separator = " ")
    {
        public readonly string? Heading = heading;
        public readonly string Separator = separator;
        public List<string> Chunks = new();

        /// <summary>
        /// Whitespace-only chunks are filtered out before joining, so they never produce doubled
        /// separators.
        /// </summary>
        public override string ToString()
        {
            var notWhite = Chunks.Where(c => !string.IsNullOrWhiteSpace(c));
           var textBlock = string.Join(Separator, notWhite).Trim();
           
           // An item whose chunks are all blank yields "", so its heading is suppressed too.
           if (textBlock.Length == 0) return "";
           
           // Example: heading "Errors", separator "\n\n", chunks ["a", " ", "b"] gives "#
           // Errors\n\na\n\nb\n\n".
           return (string.IsNullOrWhiteSpace(Heading) ? textBlock : "# " + Heading + "\n\n" + textBlock) + "\n\n";
        }
    }
    record ErrorReport(string ErrorText, int ErrorCount, bool IsDiffError);
    
    string ToErrorText(ITextSnapshot snapshot, IEnumerable<(TextSnapshotRange? lineSpan, string error)> errors)
    {
        // A span that starts at or beyond the snapshot length is passed on as a null position, so
        // the error is still reported without a location.
        return AIUtils.FormatErrors(snapshot,
            errors.Select(e => (e.lineSpan is { } r && r.StartOffset < snapshot.Length ? CodeSnapshot.OffsetToPosition(e.lineSpan.Value.StartOffset) : (TextPosition?)null, e.error)), 
            AssumedScriptKind);
    }

    public static readonly string
        CaretMarker = "/*⟪Cursor⟫*/",
        SelectionStartMarker = $"/*⟪{nameof(SpecialMarkerLineSubscription.SelectionStart)}⟫*/",
        SelectionEndMarker = $"/*⟪{nameof(SpecialMarkerLineSubscription.SelectionEnd)}⟫*/";
    
    public static readonly string
        ErrorHelpText = "Explain & fix this error",
        ErrorHelpTextPlural = "Explain & fix the current errors";


    
    internal static bool IsTypeDefinitionLine(string line) => line.StartsWith("class ")
                                                              || line.StartsWith("record ")
                                                              || line.StartsWith("struct ");
    void InsertExtensionMethodMarkerInSystemPrompt(ref ApplyResult a)
    {
        // Marker text is added only when the result is a diff or there is existing text.
        if (!(a.isDiff || a.hasExistingText)) return;

        // A selection counts only when both ends are set; otherwise the caret wording is used.
        bool haveSelection = SelectionStart is not null && SelectionEnd is not null;
        // Side effect: records the one-line marker description in _externalMarkerPrompt alongside
        // the longer system-prompt text.
        _externalMarkerPrompt =  haveSelection
            ? $"{SelectionStartMarker} and {SelectionEndMarker} denote selected text in the editor."
            : $"{CaretMarker} denotes the editor cursor.";
        var extension = haveSelection
            ? $"The script will contain two special tokens: {SelectionStartMarker} and {SelectionEndMarker}, indicating the start and end of selected text. There is a high chance that the user wants you to focus on that region." + (a.canEmitCode ? " If it makes sense to, restrict your edits to that region." : "")
            : $"The cursor position is indicated by the special token {CaretMarker}. Treat this as implicit positional context for the instruction. For example, if the user refers to 'this method', they are referring to the method at, just below, or closest to the cursor position." + (a.canEmitCode ? " Unless the instruction indicates otherwise, there is a good chance that the user will want you to make changes at or near the cursor." : "");
        // SpecialTokens joins its chunks with blank lines, so this becomes its own paragraph.
        a.sys.SpecialTokens.Chunks.Add(extension);
    }
    
    internal static SyntaxTokenList RemovePrivateFrom(SyntaxTokenList modifiers)
    {
        // Both private and protected are removed, so "private protected" becomes just "public";
        // other modifiers such as static are kept, and public is appended at the end.
        foreach (var ac in modifiers.Where(m => m.ValueText == "private" || m.ValueText == "protected")) modifiers = modifiers.Remove(ac);
        modifiers =  modifiers.Add(SyntaxFactory.Token(SyntaxKind.PublicKeyword));
        return modifiers;
    }
    internal static ISymbol? FindSymbolForToken(SemanticModel semanticModel, SyntaxToken token, bool candidates, bool declared, bool translateCtorToType)
    {
        if (token.Parent == null) return null;
        var parent = token.Parent;
        var s = semanticModel.GetSymbolInfo(parent);
        var trueSymbol = s.Symbol;
        // Without the candidates flag, a candidate is used only when it is the sole one, avoiding
        // an arbitrary pick among overloads.
        if (candidates || s.CandidateSymbols.Length == 1) trueSymbol ??= s.CandidateSymbols.FirstOrDefault();
        if (declared)
        {
            // Declaration lookup is the last fallback, for tokens that declare a symbol rather
            // than reference one.
            trueSymbol ??= semanticModel.GetDeclaredSymbol(parent);
        }
        return trueSymbol;
    }

    /// <summary>
    /// Matches are (start, length) pairs expected in ascending order; a match starting at or before
    /// the previous end appends nothing. Example: "abcdef" with (1,2) gives "adef".
    /// </summary>
    static string GetContentOutsideMatches(string text, IEnumerable<(int, int)> matches) 
    {
        var sb = new StringBuilder();
        var lastEnd = 0;
        foreach (var m in matches)
        {
            if (m.Item1 > lastEnd) sb.Append(text, lastEnd, m.Item1 - lastEnd); // Append text from last match's end up to the beginning of the current match.
            lastEnd = m.Item1 + m.Item2; // Update position to the end of the current match.
        }

        if (lastEnd < text.Length) sb.Append(text, lastEnd, text.Length - lastEnd); // Append remaining text after the last match
        return sb.ToString();
    }

    static int _count = 1;
    
    internal static string RemoveThroughFirstHunk(string diff)
    {
        // Drops every line before the first whose trimmed text starts with "@@"; with no such line
        // the result is empty, for example "--- a\n+++ b\n@@ -1 +1 @@\n-x" becomes "@@ -1 +1
        // @@\n-x".
        return string.Join("\n",  diff.Split('\n').SkipWhile(l => !l.TrimStart().StartsWith("@@")));
    }
}
