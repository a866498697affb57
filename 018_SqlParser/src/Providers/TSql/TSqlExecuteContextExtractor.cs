/*
 * Decides, from the text before the cursor, whether an EXEC-style statement is waiting for a
 * procedure name or for its parameters. Extract strips comments, cuts the text down to the current
 * statement and looks for the last EXEC or EXECUTE keyword. If it finds one, the explicit path
 * peels off an optional @var = assignment and hands the rest to ParseProcedureReference. If not,
 * the implicit path looks only at a name at the start of the statement. Every branch ends in one
 * of the two builders, so exactly one of the two expectation flags is set, and offsets stay
 * absolute in the stripped text so they can be compared with the cursor, which sits at its end.
 */
using System.Text.RegularExpressions;

using SqlParser.Providers.TSql;

namespace SqlParser.Providers.TSql;

/// <summary>
/// Extracts EXEC/EXECUTE context information from T-SQL text at a cursor position.
/// Determines whether the cursor is in a stored procedure name position or parameter list,
/// for both explicit EXEC/EXECUTE statements and TDS RPC (RPCEvent) implicit executions.
/// </summary>
/// <remarks>
/// <para><strong>Explicit execution patterns detected:</strong></para>
/// <list type="bullet">
/// <item><description><c>EXEC | EXECUTE</c> → expecting proc name</description></item>
/// <item><description><c>EXEC | EXECUTE proc_name</c> → expecting params (possibly schema-qualified or bracketed)</description></item>
/// <item><description><c>EXEC | EXECUTE schema.</c> → expecting proc name after dot</description></item>
/// <item><description><c>EXEC | EXECUTE @var =</c> → expecting proc name (result assignment)</description></item>
/// </list>
///
/// <para><strong>Implicit execution patterns:</strong></para>
/// <list type="bullet">
/// <item><description><c>schema.proc_name ...</c> → Likely (multi-part qualified name followed by more text is almost certainly an RPC call)</description></item>
/// <item><description><c>proc_name @param=</c> → Likely (named parameter)</description></item>
/// <item><description><c>proc_name</c> → Possible (could be a function call or bare column)</description></item>
/// </list>
/// </remarks>
internal static partial class TSqlExecuteContextExtractor
{
    // Regex patterns

    /// <summary>Matches the EXEC or EXECUTE keyword and any whitespace after it.</summary>
    [GeneratedRegex(@"\bEXEC(UTE)?\b\s*", RegexOptions.IgnoreCase)]
    private static partial Regex ExecKeywordPattern();

    /// <summary>Matches a return variable assignment: @var =</summary>
    [GeneratedRegex(@"^(@[\w]+)\s*=\s*", RegexOptions.IgnoreCase)]
    private static partial Regex ReturnVariablePattern();

    /// <summary>Matches a schema-qualified name: [schema].[proc_name] or schema.proc_name</summary>
    [GeneratedRegex(@"^(\[(?<schema>[^\]]+)\]|(?<schema>@?[\w]+))\.(\[(?<proc>[^\]]*)\]|(?<proc>@?[\w]*))(\s*)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex SchemaQualifiedNamePattern();

    /// <summary>Matches an unqualified procedure name.</summary>
    [GeneratedRegex(@"^(\[(?<name>[^\]]+)\]|(?<name>@?[\w]+))(\s*)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex UnqualifiedNamePattern();

    /// <summary>Matches an optional bracketed/partial identifier (after a dot or at start).</summary>
    [GeneratedRegex(@"^(\[(?<proc>[^\]]*)\]|(?<proc>[\w]*))", RegexOptions.IgnoreCase)]
    private static partial Regex BracketedIdentifierPattern();

    /// <summary>Matches a potentially incomplete bracketed or word identifier.</summary>
    [GeneratedRegex(@"^(\[(?<name>[^\]]*)|(?<name>@?[\w]*))", RegexOptions.IgnoreCase)]
    private static partial Regex PartialIdentifierPattern();

    /// <summary>Matches a named parameter: @param =</summary>
    [GeneratedRegex(@"^@[\w]+\s*=", RegexOptions.IgnoreCase)]
    private static partial Regex NamedParameterPattern();

    /// <summary>
    /// Matches a fully schema-qualified name (bracketed or unbracketed) at the start of the text.
    /// </summary>
    [GeneratedRegex(@"^(\[(?<schema>[^\]]+)\]|(?<schema>[\w]+))\.(\[(?<proc>[^\]]+)\]|(?<proc>[\w]+))", RegexOptions.IgnoreCase)]
    private static partial Regex ImplicitSchemaQualifiedPattern();

    /// <summary>
    /// Matches an unqualified proc name (bracketed or bare) at the start of the text.
    /// </summary>
    [GeneratedRegex(@"^(\[(?<proc>[^\]]+)\]|(?<proc>[\w]+))", RegexOptions.IgnoreCase)]
    private static partial Regex ImplicitUnqualifiedPattern();

    /// <summary>
    /// Text is the statement after the last boundary, and Offset is the index in the stripped text
    /// where it starts. Adding Offset turns regex indices inside Text back into positions that can
    /// be compared with the cursor.
    /// </summary>
    private readonly record struct CurrentStatement(string Text, int Offset);

    // --- Shared builder helpers ---

    private static ExecuteContext ExpectingProcedureName(
        bool isExplicit,
        ExecuteContextConfidence confidence,
        string? schema = null,
        string? procedureName = null,
        bool isCursorInProcedureName = false,
        bool isAfterSchemaDot = false,
        string? returnVariable = null)
        => new()
        {
            IsExpectingProcedureName = true,
            IsExpectingParameters = false,
            Schema = schema,
            ProcedureName = procedureName,
            IsCursorInProcedureName = isCursorInProcedureName,
            IsAfterSchemaDot = isAfterSchemaDot,
            ReturnVariable = returnVariable,
            IsExplicitExecution = isExplicit,
            Confidence = confidence,
        };

    /// <summary>
    /// Counterpart of ExpectingProcedureName for a name that is already complete: the procedure
    /// name is required, and the cursor-in-name and after-dot flags are left unset.
    /// </summary>
    private static ExecuteContext ExpectingParameters(
        string procedureName,
        bool isExplicit,
        ExecuteContextConfidence confidence,
        string? schema = null,
        string? returnVariable = null)
        => new()
        {
            IsExpectingProcedureName = false,
            IsExpectingParameters = true,
            ProcedureName = procedureName,
            Schema = schema,
            ReturnVariable = returnVariable,
            IsExplicitExecution = isExplicit,
            Confidence = confidence,
        };

    /// <summary>
    /// Extracts EXEC/EXECUTE context at the given cursor position.
    /// </summary>
    public static ExecuteContext? Extract(
        string sql,
        int position,
        StatementType? statementType)
    {
        // Only handle EXEC/EXECUTE statements
        if (statementType != StatementType.Execute || string.IsNullOrEmpty(sql))
            return null;

        // Stripped version preserves character offsets (comments replaced with spaces).
        var strippedText = TSqlCommentStripper.Strip(sql[..Math.Min(position, sql.Length)]);

        // Scope detection to the current statement: the text after the last statement boundary
        // before the cursor.
        var current = GetCurrentStatement(strippedText);

        // With several EXEC keywords in one statement the last one wins, because its arguments are
        // the ones nearest the cursor.
        var execMatch = FindLastExecKeyword(current.Text);

        if (execMatch is null)
        {
            // No EXEC keyword — check for implicit execution within the current statement
            return ExtractImplicitExecution(current.Text);
        }

        // The stripped text ends at the cursor, so its length is the cursor offset that the
        // name-end checks further down compare against.
        return ExtractExplicitExecution(current, execMatch, strippedText.Length);
    }

    private static CurrentStatement GetCurrentStatement(string strippedText)
    {
        var lastStatementBoundary = TSqlTextAnalyzer.Instance.FindLastStatementBoundary(strippedText);
        // The statement starts one character after the boundary index, or at 0 when the analyzer
        // reports a negative index. The clamp turns a boundary on the final character into an
        // empty Text instead of an out-of-range slice. Example: a boundary at index 8 gives Offset
        // 9 and Text from index 9 onward.
        var offset = Math.Min(lastStatementBoundary >= 0 ? lastStatementBoundary + 1 : 0, strippedText.Length);
        return new CurrentStatement(strippedText[offset..], offset);
    }

    private static Match? FindLastExecKeyword(string statementText)
    {
        var matches = ExecKeywordPattern().Matches(statementText);
        // Matches runs left to right, so the final element is the keyword nearest the cursor. An
        // empty collection yields null, which sends Extract down the implicit path.
        return matches.Count > 0 ? matches[^1] : null;
    }

    // --- Explicit EXEC/EXECUTE detection ---

    private static ExecuteContext ExtractExplicitExecution(CurrentStatement statement, Match execMatch, int cursorPosition)
    {
        // The keyword match already swallowed its trailing whitespace, so afterExec starts at the
        // first character of the procedure reference. baseOffset is that same character's absolute
        // position (statement start plus keyword end), and every later name-end sum is measured
        // from it.
        var afterExec = statement.Text[(execMatch.Index + execMatch.Length)..];
        var baseOffset = statement.Offset + execMatch.Index + execMatch.Length;

        // EXEC at end of text with trailing whitespace: cursor expects proc name.
        // Must check before IsNullOrEmpty because trailing whitespace is not empty.
        if (string.IsNullOrWhiteSpace(afterExec))
            return ExpectingProcedureName(isExplicit: true, confidence: ExecuteContextConfidence.Certain);

        // Return variable: EXEC | EXECUTE @result = proc_name
        var returnVarMatch = ReturnVariablePattern().Match(afterExec);
        // Only an @name = prefix counts. For "EXEC @var" with no equals sign this fails, and the
        // text is parsed as a name, because the name patterns allow a leading @.
        if (returnVarMatch.Success)
        {
            // Group 1 keeps the @ sign, e.g. "@rc" for "@rc = dbo.p".
            var returnVariable = returnVarMatch.Groups[1].Value;
            var afterReturnVar = afterExec[returnVarMatch.Length..];
            // The origin moves past the whole assignment, spaces around = included. For "@rc = p"
            // the match is 6 characters long, so the procedure name is measured from the "p".
            var returnOffset = baseOffset + returnVarMatch.Length;
            return ExtractAfterReturnVariable(afterReturnVar, returnOffset, returnVariable, cursorPosition);
        }

        return ParseProcedureReference(afterExec, baseOffset, returnVariable: null, cursorPosition, isExplicit: true);
    }

    private static ExecuteContext ExtractAfterReturnVariable(
        string afterEquals,
        int baseOffset,
        string returnVariable,
        int cursorPosition)
    {
        // Covers "EXEC @rc =" with nothing or only spaces after it: a procedure name comes next,
        // and the variable is carried into the result.
        if (string.IsNullOrWhiteSpace(afterEquals))
            return ExpectingProcedureName(isExplicit: true, confidence: ExecuteContextConfidence.Certain, returnVariable: returnVariable);

        return ParseProcedureReference(afterEquals, baseOffset, returnVariable, cursorPosition, isExplicit: true);
    }

    /// <summary>
    /// Parses the text after EXEC/EXECUTE or after a return-variable assignment (=) to determine
    /// if we have a schema-qualified name, unqualified name, partial bracket, or nothing yet.
    /// </summary>
    private static ExecuteContext ParseProcedureReference(
        string text,
        int baseOffset,
        string? returnVariable,
        int cursorPosition,
        bool isExplicit)
    {
        // Explicit callers report Certain because the keyword proves an execution; otherwise the
        // result is Likely.
        var confidence = isExplicit ? ExecuteContextConfidence.Certain : ExecuteContextConfidence.Likely;

        // Try schema-qualified: [schema].[proc_name] or schema.proc_name
        var schemaMatch = SchemaQualifiedNamePattern().Match(text);

        // The proc part of this pattern may be empty, so "dbo." succeeds here with an empty
        // procedure name, which ParseSchemaQualifiedName turns into an after-dot state.
        if (schemaMatch.Success)
        {
            return ParseSchemaQualifiedName(schemaMatch, baseOffset, returnVariable, cursorPosition, isExplicit, confidence);
        }
        else
        {
            // Try unqualified: [proc_name] or proc_name
            var unqualifiedMatch = UnqualifiedNamePattern().Match(text);

            // Reached when no dot directly follows the first name, as in "MyProc @a = 1", or when
            // whitespace separates name and dot, as in "dbo .MyProc", which ParseUnqualifiedName
            // routes on to ParseSchemaWithDot.
            if (unqualifiedMatch.Success)
                return ParseUnqualifiedName(unqualifiedMatch, text, baseOffset, returnVariable, cursorPosition, isExplicit, confidence);
            else
            {
                // No match at all — could be partial bracket [ or word fragment
                var partialMatch = PartialIdentifierPattern().Match(text);

                // An unclosed bracket fails both name patterns but matches here: "[My Pr" yields
                // the name "My Pr" with the cursor inside it. Success alone is not enough, because
                // the word alternative can match zero characters, giving an empty Value for text
                // such as "(".
                if (partialMatch.Success && !string.IsNullOrEmpty(partialMatch.Value))
                    return ExpectingProcedureName(isExplicit, confidence, procedureName: partialMatch.Groups["name"].Value, isCursorInProcedureName: true, returnVariable: returnVariable);
                else
                    return ExpectingProcedureName(isExplicit, confidence, returnVariable: returnVariable);
            }
        }
    }

    /// <summary>
    /// Groups 1 and 2 are the whole schema and proc alternatives, brackets included, and are used
    /// only for lengths. The named groups hold the bare names put into the result.
    /// </summary>
    private static ExecuteContext ParseSchemaQualifiedName(
        Match match,
        int baseOffset,
        string? returnVariable,
        int cursorPosition,
        bool isExplicit,
        ExecuteContextConfidence confidence)
    {
        var schema = match.Groups["schema"].Value;
        var procName = match.Groups["proc"].Value;
        var fullSchemaMatch = match.Groups[1].Value; // e.g. "[schema]" or "schema"
        var fullProcMatch = match.Groups[2].Value;   // e.g. "[proc]" or "proc"

        if (string.IsNullOrEmpty(procName))
        {
            // An unclosed bracket after the dot is a procedure name still being typed.
            if (fullProcMatch.Length == 0 && match.Groups[4].Value.StartsWith('['))
                return ExpectingProcedureName(isExplicit, confidence, schema: schema, procedureName: match.Groups[4].Value[1..], isCursorInProcedureName: true, isAfterSchemaDot: true, returnVariable: returnVariable);

            // Schema and dot but no procedure name yet — expecting a proc name after the dot.
            return ExpectingProcedureName(isExplicit, confidence, schema: schema, isAfterSchemaDot: true, returnVariable: returnVariable);
        }

        // A further dot means the first part was a database (or server) name; parse the rest.
        if (match.Groups[4].Value.StartsWith('.'))
            return ParseProcedureReference(match.Value[match.Groups[2].Index..], baseOffset + match.Groups[2].Index, returnVariable, cursorPosition, isExplicit);

        // Compute where procedure name ends in original text
        var procEndInOriginal = baseOffset + fullSchemaMatch.Length + 1 + fullProcMatch.Length;

        // Example: for "EXEC dbo.MyPr" the end is origin + 3 + 1 + 4, exactly the cursor, so the
        // name is still being typed. A trailing space puts the cursor one past the end and
        // switches to parameters. Brackets count too: "[dbo].[p]" ends 9 characters after the
        // origin.
        if (cursorPosition <= procEndInOriginal)
        {
            return ExpectingProcedureName(isExplicit, confidence, schema: schema, procedureName: procName, isCursorInProcedureName: true, isAfterSchemaDot: true, returnVariable: returnVariable);
        }

        // Cursor is past proc name — parameters expected
        return ExpectingParameters(
            procedureName: procName,
            isExplicit,
            confidence,
            schema: schema,
            returnVariable: returnVariable);
    }

    /// <summary>
    /// Unnamed groups are numbered before named ones: group 1 is the name as written, brackets
    /// included, and group 3 is the rest after the following whitespace. A dot at the start of
    /// group 3 therefore means whitespace sat between the schema and its dot.
    /// </summary>
    private static ExecuteContext ParseUnqualifiedName(
        Match match,
        string fullText,
        int baseOffset,
        string? returnVariable,
        int cursorPosition,
        bool isExplicit,
        ExecuteContextConfidence confidence)
    {
        var procName = match.Groups["name"].Value;
        var fullMatch = match.Groups[1].Value; // full matched name text
        var afterName = match.Groups[3].Value; // text after the name and its whitespace

        // If schema-qualified, the next part after whitespace is a dot
        if (afterName.StartsWith('.'))
        {
            var afterDot = afterName[1..];
            return ParseSchemaWithDot(procName, fullMatch + match.Groups[2].Value, afterDot, baseOffset, returnVariable, cursorPosition, isExplicit, confidence);
        }

        // Compute where proc name ends in original text
        var procEndInOriginal = baseOffset + fullMatch.Length;

        // Example: "EXEC MyProc" ends at origin + 6, which equals the cursor, so the name is still
        // being typed. "EXEC [My Proc] " ends at origin + 9, and the trailing space moves the
        // cursor past it, so parameters follow.
        if (cursorPosition <= procEndInOriginal)
        {
            return ExpectingProcedureName(isExplicit, confidence, procedureName: procName, isCursorInProcedureName: true, returnVariable: returnVariable);
        }

        return ExpectingParameters(
            procedureName: procName,
            isExplicit,
            confidence,
            returnVariable: returnVariable);
    }

    /// <summary>
    /// Continues after a schema whose dot was found in the remainder; afterDot begins right after
    /// that dot.
    /// </summary>
    private static ExecuteContext ParseSchemaWithDot(
        string schema,
        string fullSchemaMatch,
        string afterDot,
        int baseOffset,
        string? returnVariable,
        int cursorPosition,
        bool isExplicit,
        ExecuteContextConfidence confidence)
    {
        var procMatch = BracketedIdentifierPattern().Match(afterDot);

        if (!procMatch.Success)
        {
            // Dot at end — expecting proc name after dot
            return ExpectingProcedureName(isExplicit, confidence, schema: schema, isAfterSchemaDot: true, returnVariable: returnVariable);
        }

        var procName = procMatch.Groups["proc"].Value;
        var fullProcMatch = procMatch.Groups[1].Value;

        // An empty capture means the schema is known but no name has been typed after the dot yet.
        if (string.IsNullOrEmpty(procName))
        {
            // Empty proc name after dot — expecting proc name
            return ExpectingProcedureName(isExplicit, confidence, schema: schema, isAfterSchemaDot: true, returnVariable: returnVariable);
        }

        // The sum counts the schema text as written with any whitespace before the dot, one
        // character for the dot and the proc text as written, the same arithmetic as
        // ParseSchemaQualifiedName.
        var procEndInOriginal = baseOffset + fullSchemaMatch.Length + 1 + fullProcMatch.Length;

        if (cursorPosition <= procEndInOriginal)
        {
            return ExpectingProcedureName(isExplicit, confidence, schema: schema, procedureName: procName, isCursorInProcedureName: true, isAfterSchemaDot: true, returnVariable: returnVariable);
        }

        return ExpectingParameters(
            procedureName: procName,
            isExplicit,
            confidence,
            schema: schema,
            returnVariable: returnVariable);
    }

    // --- Implicit RPC execution detection (RPCEvent / Possible) ---

    /// <summary>
    /// Implicit execution detection for text/RPC batches (no EXEC keyword).
    /// Matches proc name patterns at the start of the current statement.
    /// </summary>
    private static ExecuteContext? ExtractImplicitExecution(string statementText)
    {
        // statementText already starts AFTER any splitting point (e.g. last semicolon)
        var trimmedStatement = statementText.TrimStart();

        // Only whitespace after the boundary means nothing has been typed in this statement yet,
        // so no context is reported.
        if (string.IsNullOrEmpty(trimmedStatement))
            return null;

        // Detect: schema.proc_name or [schema].[proc_name] at start
        // A multi-part qualified name at statement start is almost certainly a proc call,
        // not a SELECT (which must start with SELECT).
        var qualifiedMatch = ImplicitSchemaQualifiedPattern().Match(trimmedStatement);

        // Both parts must be non-empty and the dot must touch them, so "dbo." and "dbo .p" fall
        // through to the single-word check.
        if (qualifiedMatch.Success)
        {
            // The text left after the name only sets the confidence; this path always reports that
            // parameters are expected.
            return CreateImplicitContextForSchemaQualified(
                qualifiedMatch.Groups["schema"].Value,
                qualifiedMatch.Groups["proc"].Value,
                trimmedStatement[qualifiedMatch.Length..]);
        }

        // Detect: unqualified proc_name at start
        // Single identifier could be a function call or bare column.
        var unqualifiedMatch = ImplicitUnqualifiedPattern().Match(trimmedStatement);

        // Matches any leading word or closed bracket name, so "dbo." lands here with "dbo" as the
        // name and "." as the remainder.
        if (unqualifiedMatch.Success)
        {
            return CreateImplicitContextForUnqualified(
                unqualifiedMatch.Groups["proc"].Value,
                trimmedStatement[unqualifiedMatch.Length..]);
        }

        // Text that starts with neither a word nor a closed bracket name, such as "(" or "@x",
        // gives no implicit context.
        return null;
    }

    private static ExecuteContext CreateImplicitContextForSchemaQualified(string schema, string procName, string afterProc)
    {
        var confidence = DetermineImplicitConfidence(afterProc, hasSchema: true);
        return ExpectingParameters(procedureName: procName, isExplicit: false, confidence: confidence, schema: schema);
    }

    private static ExecuteContext CreateImplicitContextForUnqualified(string procName, string afterProc)
    {
        // A dot after the name means the name is a schema and a proc name is expected after the dot
        if (afterProc.TrimStart().StartsWith('.'))
        {
            // The leading word becomes the schema, and a name is expected after the dot.
            // Confidence stays Possible because only one part is known.
            return ExpectingProcedureName(isExplicit: false, confidence: ExecuteContextConfidence.Possible, schema: procName, isAfterSchemaDot: true);
        }

        var confidence = DetermineImplicitConfidence(afterProc, hasSchema: false);
        return ExpectingParameters(procedureName: procName, isExplicit: false, confidence: confidence);
    }

    /// <summary>
    /// Determines confidence for implicit execution based on what follows the proc name.
    /// </summary>
    private static ExecuteContextConfidence DetermineImplicitConfidence(string textAfterProcName, bool hasSchema)
    {
        // Examples: "@id = 5" after any name gives Likely. "5" gives Likely after "dbo.p" but
        // Possible after "p". Nothing at all after "dbo.p" gives Possible.
        var trimmed = textAfterProcName.Trim();

        // Named parameter: "proc @param = value" → Likely
        if (NamedParameterPattern().IsMatch(trimmed))
            return ExecuteContextConfidence.Likely;

        // Schema-qualified name with something after → Likely
        if (hasSchema && !string.IsNullOrEmpty(trimmed))
            return ExecuteContextConfidence.Likely;

        // Otherwise → Possible (could be function call or bare column)
        return ExecuteContextConfidence.Possible;
    }
}
