/*
 * Trims a bundle's import header by rebuilding the emitted source in memory, compiling it, and
 * keeping only the imports the compiler doesn't report as unused. The header imports are written
 * first, one per line, so a diagnostic's line number maps straight back to an import index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LINQPad.LanguageServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace LINQPad.ExecutionModel.SelfContained;

internal static class ImportMinimizer
{
    /// <summary>
    /// Minimizes a bundle's generated-using header. It produces the candidate source as the writer
    /// would, compiles it in memory, and drops every header <c>using</c> that the compiler flags as
    /// CS8019 (unused). <paramref name="block"/> supplies the header imports; <paramref name="emitted"/>
    /// supplies the pieces in the order the writer emits them (statements, then types, then the
    /// top-level-members class).
    /// </summary>
    /// <remarks>
    /// Each header import takes one line at the top of the candidate, so the line of a CS8019
    /// diagnostic is the index of the import it refers to. If the candidate has any compile error,
    /// the header imports are returned unchanged.
    /// </remarks>
    public static string[] NeededImports(EmbeddedBlock block, EmittedBlock emitted, MetadataReference[] references, string runtimeVersion)
    {
        // With nothing emitted there is nothing to check, so no header imports are kept at all,
        // even if the block has some.
        if (emitted.IsEmpty)
            return Array.Empty<string>();

        var imports = block.HeaderImports().ToArray();
        var candidate = new StringBuilder();
        // Each import must stay on exactly one CRLF-ended line, because the index lookup below
        // depends on import i sitting on line i.
        foreach (var import in imports)
            candidate.Append(ToUsingLine(import)).Append("\r\n");

        bool hasTopLevel = !string.IsNullOrWhiteSpace(emitted.TopLevelMembers);
        // This line lands at index imports.Length, which matches no import index, so a CS8019
        // reported on it is ignored by the filter below.
        if (hasTopLevel)
            candidate.Append("using static global::UserQuery;\r\n");

        if (!string.IsNullOrWhiteSpace(emitted.Statements))
            candidate.Append(emitted.Statements).Append("\r\n");
        candidate.Append(emitted.Types).Append("\r\n");
        if (hasTopLevel)
            candidate.Append("partial class UserQuery\r\n{\r\n").Append(emitted.TopLevelMembers).Append("\r\n}\r\n");

        var tree = CSharpSyntaxTree.ParseText(candidate.ToString(), CSharpProgram.GetParseOptions(runtimeVersion), "");
        // Top-level statements compile only in an executable, so a console application is used
        // when statements exist; otherwise a library avoids needing an entry point.
        var opts = new CSharpCompilationOptions(string.IsNullOrWhiteSpace(emitted.Statements)
            ? OutputKind.DynamicallyLinkedLibrary : OutputKind.ConsoleApplication);
        var diagnostics = CSharpCompilation.Create("ImportCheck", new[] { tree }, references, opts).GetDiagnostics();

        // If the candidate doesn't compile, its CS8019 reports can't be trusted, so keep the
        // header imports as they are.
        if (diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error))
            return imports;

        var unused = new HashSet<int>(
            diagnostics.Where(d => d.Id == "CS8019")
                .Select(d => d.Location.GetLineSpan().StartLinePosition.Line));

        // The indexed filter keeps the surviving imports in their original order.
        return imports.Where((_, i) => !unused.Contains(i)).ToArray();
    }

    /// <summary>
    /// Directive lines (starting with '#') and lines already starting with "using " pass through
    /// unchanged; anything else is wrapped, so "System.Text" becomes "using System.Text;".
    /// </summary>
    private static string ToUsingLine(string import)
        => import.StartsWith("#") || import.StartsWith("using ") ? import : $"using {import};";
}
