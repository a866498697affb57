/*
 * Builds a shareable copy of a query by cloning it and running the self-contained builder on the
 * clone. If the builder reports that program mode is required, the clone is converted to a program
 * and built again before the result is applied. SelfContainedShareCopy pairs the changed clone
 * with that result and the conversion reason, and tells callers whether the copy can be used or
 * should be confirmed first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LINQPad.LanguageServices;

namespace LINQPad.ExecutionModel.SelfContained;

internal class SelfContainedShareCopy
{
    public readonly QueryCore Query;
    public readonly SelfContainedResult Result;
    /// <summary>
    /// Null when the query did not need converting to a program.
    /// </summary>
    public readonly string ConvertedToProgramBecause;
    public SelfContainedShareCopy(QueryCore query, SelfContainedResult result, string convertedToProgramBecause)
        => (Query, Result, ConvertedToProgramBecause) = (query, result, convertedToProgramBecause);
    public bool IsUsable => Result.NewErrors.Length == 0;
    /// <summary>
    /// Confirmation is needed when the builder fell back to untrimmed code or raised any warning.
    /// </summary>
    public bool MustAsk => Result.UsedUntrimmedFallback || Result.Warnings.Count > 0;
    /// <summary>
    /// Gives one line per block; when DescribeParts returns nothing, the line is the name plus the
    /// matching "not used" or "nothing needed" text, otherwise the name plus the parts joined by
    /// commas.
    /// </summary>
    public IEnumerable<string> DescribeDependencies()
        => Result.Blocks.Select(b => new { b, what = SelfContainedResult.DescribeParts(b) })
            .Select(a => new { a, name = a.b.IsMyExtensions ? "'My Extensions'" : $"'{a.b.Name}' (#load)" })
            .Select(a => new { a, unused = a.a.b.IsMyExtensions ? "not used (it will be disabled in the copy)" : "nothing needed (the #load will be removed)" })
            .Select(a => $"{a.a.name} - {(a.a.a.what.Length == 0 ? a.unused : string.Join(", ", a.a.a.what))}");
    public IReadOnlyList<string> Warnings => Result.Warnings;
}

internal static class SelfContainedShare
{
    // Only a C# statements or program query (not My Extensions or a .cs file) that has LINQ references
    // or uses My Extensions.
    public static bool IsCandidate(QueryCore q) => !q.IsMyExtensions && !q.IsCsFile
        && q.QueryKind is ScriptLanguage.CSharpStatements or ScriptLanguage.CSharpProgram
        && (q.HasLinqReferences || (!q.DisableMyExtensions && !MyExtensionsManager.IsEmpty));

    // Builds the self-contained copy; returns null when the copy would change nothing.
    public static async Task<SelfContainedShareCopy> BuildAsync(QueryCore query, SelfContainedOptions options = null, CancellationToken cancelToken = default)
    {
        var copy = query.CloneForAnalysis();
        // The default options mirror the IsCandidate test: include My Extensions only when it is
        // enabled for the query and not empty.
        options ??= new SelfContainedOptions(!copy.DisableMyExtensions && !MyExtensionsManager.IsEmpty, copy.HasLinqReferences);
        // These two settings are forced even when the caller passes its own options.
        options = options with { AnnotateInlinedLoads = false, PortableReferencesOnly = true };

        var result = await SelfContainedScriptBuilder.BuildAsync(copy, options, cancelToken).CAF();

        string convertedBecause = null;
        if (result.RequiresProgramMode)
        {
            convertedBecause = result.RequiresProgramModeBecause;
            ConvertToProgram(copy);
            // The build is repeated because the source is now a program, so edits from the first
            // build no longer apply to it.
            result = await SelfContainedScriptBuilder.BuildAsync(copy, options, cancelToken).CAF();
        }

        bool changesSomething = result.Edits.Length != 0 || result.NamespacesToAdd.Length != 0
            || result.NuGetsToAdd.Length != 0 || result.ReferencesToAdd.Length != 0;
        // A conversion alone counts as a change, so a copy is still returned when only the query
        // kind changed.
        if (!changesSomething && convertedBecause == null) return null;

        // The result is applied only after the final build, so it always matches the clone's
        // current source.
        result.ApplyTo(copy);

        return new SelfContainedShareCopy(copy, result, convertedBecause);
    }

    static void ConvertToProgram(QueryCore copy)
    {
        var programSource = CSharpQueryCompiler.ConvertStatementsToProgram(copy.Source,
            copy.QueryKind, copy.FrameworkResolver.MajorMinorString, "\t", false, null, out bool needsTaskImport);

        // Groups the kind, source and namespace changes into one transaction that ends when the
        // using block is disposed.
        using (copy.TransactChanges())
        {
            copy.QueryKind = ScriptLanguage.CSharpProgram;
            copy.SetSource(programSource, false);
            // The check stops the namespace from being added twice.
            if (needsTaskImport && !copy.AdditionalNamespaces.Contains("System.Threading.Tasks"))
                copy.AdditionalNamespaces = copy.AdditionalNamespaces.Append("System.Threading.Tasks").ToArray();
        }
    }
}
