/*
 * Walks an ANTLR parse tree of a T-SQL script and collects the variables and procedure parameters
 * it declares, each with its name, data type, start offset and whether it is a table variable.
 * ExtractVariablesRecursive recognises nodes by the runtime class name of their parser context. It
 * hands DECLARE statements to ExtractDeclareVariables, which reads each Declare_localContext
 * through ExtractDeclareLocal, and hands parameters to ExtractProcedureParameter. All results go,
 * in tree order, into one list created by the public entry point. Data types are read from the
 * source text by GetFullText.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;

namespace SqlParser.Providers.TSql;

/// <summary>
/// Extracts variable (@variable) references from T-SQL parse trees for completion suggestions.
/// </summary>
internal static class TSqlVariableReferenceExtractor
{
    public static IReadOnlyList<VariableReference> ExtractVariableReferences(object context, int cursorPosition)
    {
        // Any object that is not a ParserRuleContext, null included, gives an empty list rather
        // than an error.
        if (context is not ParserRuleContext prc)
        {
            return [];
        }

        var variables = new List<VariableReference>();
        ExtractVariablesRecursive(prc, variables, cursorPosition);
        return variables;
    }

    private static void ExtractVariablesRecursive(IParseTree node, List<VariableReference> variables, int cursorPosition)
    {
        if (node is ParserRuleContext context)
        {
            var contextTypeName = context.GetType().Name;
            if (contextTypeName == "Declare_statementContext")
            {
                ExtractDeclareVariables(context, variables, cursorPosition);
                // Returns without visiting children, so nodes nested inside a DECLARE or a
                // parameter are never matched on their own.
                return;
            }

            if (contextTypeName == "Procedure_paramContext")
            {
                ExtractProcedureParameter(context, variables, cursorPosition);
                return;
            }
        }

        for (var i = 0; i < node.ChildCount; i++)
        {
            ExtractVariablesRecursive(node.GetChild(i), variables, cursorPosition);
        }
    }

    private static void ExtractDeclareVariables(ParserRuleContext declareContext, List<VariableReference> variables, int cursorPosition)
    {
        // A missing start token counts as offset 0. A statement starting at or after the cursor is
        // skipped whole, so only declarations already typed before the cursor are suggested.
        var declareStatementPosition = declareContext.Start?.StartIndex ?? 0;
        if (declareStatementPosition >= cursorPosition)
        {
            return;
        }

        // These pending values describe a variable whose @name is a direct child token of the
        // statement rather than inside a Declare_localContext; it is added once the loop ends.
        string? pendingVariableName = null;
        string? pendingDataType = null;
        var pendingPosition = declareStatementPosition;
        var isTableVariable = false;

        for (var i = 0; i < declareContext.ChildCount; i++)
        {
            var child = declareContext.GetChild(i);

            if (child is ITerminalNode terminal)
            {
                var text = terminal.GetText();
                // Only the first @ token is kept; any later one is ignored.
                if (text.StartsWith("@") && pendingVariableName is null)
                {
                    pendingVariableName = text;
                    pendingPosition = terminal.Symbol.StartIndex;
                }
                else if (text.Equals("TABLE", StringComparison.OrdinalIgnoreCase))
                {
                    isTableVariable = true;
                    pendingDataType = "TABLE";
                }
                continue;
            }

            if (child is not ParserRuleContext childContext)
            {
                continue;
            }

            var childTypeName = childContext.GetType().Name;
            // The first data type wins, and none is taken once TABLE has been seen, so a table
            // variable keeps "TABLE" as its type.
            if (childTypeName == "Data_typeContext" && pendingDataType is null && !isTableVariable)
            {
                pendingDataType = GetFullText(childContext);
            }
            else if (childTypeName == "Table_type_definitionContext")
            {
                isTableVariable = true;
                pendingDataType = "TABLE";
            }
            else if (childTypeName == "Declare_localContext")
            {
                var variable = ExtractDeclareLocal(childContext);
                // ExtractDeclareLocal does not look at the cursor, so each entry's own offset is
                // checked here: with "DECLARE @a INT, @b INT" and the cursor between the two, only
                // @a is added.
                if (variable != null && variable.DeclarationPosition < cursorPosition)
                {
                    variables.Add(variable);
                }
            }
        }

        if (pendingVariableName is not null && pendingPosition < cursorPosition)
        {
            variables.Add(new VariableReference
            {
                Name = pendingVariableName,
                DataType = pendingDataType,
                DeclarationPosition = pendingPosition,
                IsTableVariable = isTableVariable
            });
        }
    }

    private static VariableReference? ExtractDeclareLocal(ParserRuleContext declareLocalContext)
    {
        string? variableName = null;
        string? dataType = null;
        var isTableVariable = false;
        // Starts at the node's first token and moves to the @ token once one is found, so
        // DeclarationPosition points at the variable name.
        var position = declareLocalContext.Start?.StartIndex ?? 0;

        for (var i = 0; i < declareLocalContext.ChildCount; i++)
        {
            var child = declareLocalContext.GetChild(i);

            if (child is ITerminalNode terminal)
            {
                var text = terminal.GetText();
                if (text.StartsWith("@") && variableName is null)
                {
                    variableName = text;
                    position = terminal.Symbol.StartIndex;
                }
                else if (text.Equals("TABLE", StringComparison.OrdinalIgnoreCase))
                {
                    isTableVariable = true;
                    dataType = "TABLE";
                }
                continue;
            }

            if (child is not ParserRuleContext childContext)
            {
                continue;
            }

            var childTypeName = childContext.GetType().Name;
            // Unlike the statement-level loop, a later data type overwrites an earlier one, though
            // never once TABLE has been seen.
            if (childTypeName == "Data_typeContext" && !isTableVariable)
            {
                dataType = GetFullText(childContext);
            }
            else if (childTypeName == "Table_type_definitionContext")
            {
                isTableVariable = true;
                dataType = "TABLE";
            }
        }

        // A local with no @ token yields null, and the caller drops it.
        if (variableName is null)
        {
            return null;
        }

        return new VariableReference
        {
            Name = variableName,
            DataType = dataType,
            DeclarationPosition = position,
            IsTableVariable = isTableVariable
        };
    }

    private static void ExtractProcedureParameter(ParserRuleContext paramContext, List<VariableReference> variables, int cursorPosition)
    {
        string? variableName = null;
        string? dataType = null;
        // Parameters are added without comparing their offset to the cursor, and their
        // IsTableVariable is always false.
        var position = paramContext.Start?.StartIndex ?? 0;

        for (var i = 0; i < paramContext.ChildCount; i++)
        {
            var child = paramContext.GetChild(i);

            if (child is ITerminalNode terminal)
            {
                var text = terminal.GetText();
                if (text.StartsWith("@") && variableName is null)
                {
                    variableName = text;
                    position = terminal.Symbol.StartIndex;
                }
                continue;
            }

            if (child is ParserRuleContext childContext && childContext.GetType().Name == "Data_typeContext")
            {
                dataType = GetFullText(childContext);
            }
        }

        if (variableName is not null)
        {
            variables.Add(new VariableReference
            {
                Name = variableName,
                DataType = dataType,
                DeclarationPosition = position,
                IsTableVariable = false
            });
        }
    }

    /// <summary>
    /// Reads the characters from the first token's start to the last token's stop in the input
    /// stream, so whitespace between tokens survives. DECIMAL(10, 2) stays as typed, whereas
    /// GetText joins token texts without the hidden whitespace.
    /// </summary>
    private static string GetFullText(ParserRuleContext context)
    {
        // Without both boundary tokens, or without an input stream, the joined token text is used
        // instead.
        if (context.Start == null || context.Stop == null)
        {
            return context.GetText();
        }

        var startIndex = context.Start.StartIndex;
        var endIndex = context.Stop.StopIndex;
        var inputStream = context.Start.InputStream;

        if (inputStream != null)
        {
            return inputStream.GetText(new Interval(startIndex, endIndex));
        }

        return context.GetText();
    }
}
