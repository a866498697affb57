/*
 * Finds the CREATE or ALTER TRIGGER statement that encloses the cursor and reads its header with
 * regular expressions, so completion can offer the inserted and deleted pseudo-tables. Extract
 * cuts the script at the cursor and passes it through TSqlCommentStripper.Strip. It then keeps
 * only the batch after the last GO line and takes the text from the last trigger keyword onward;
 * that fragment alone feeds ExtractFromTriggerStatement. Every pattern runs on text that ends at
 * the cursor, so nothing typed after it is ever seen. The two Create*TableReference methods turn a
 * finished TriggerContext into pseudo-table references.
 */
using System.Text.RegularExpressions;

namespace SqlParser.Providers.TSql;

/// <summary>
/// Extracts trigger context from T-SQL CREATE TRIGGER statements for completion purposes.
/// </summary>
internal static partial class TSqlTriggerContextExtractor
{
    /// <summary>
    /// Each name part appears twice under one group name, once bracketed (which may hold spaces)
    /// and once bare; GetNamedGroupValue picks whichever alternative captured. For "CREATE OR ALTER
    /// TRIGGER [dbo].[My Trig]", schema is dbo and name is My Trig.
    /// </summary>
    [GeneratedRegex(@"\b(CREATE(\s+OR\s+ALTER)?|ALTER)\s+TRIGGER\s+(?:(?:\[(?<schema>[^\]]+)\]|(?<schema>[\w]+))\.)?(?:\[(?<name>[^\]]+)\]|(?<name>[\w]+))", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TriggerDefinitionPattern();

    /// <summary>
    /// Matches the first ON keyword followed by a table name, with the same bracketed-or-bare
    /// schema and name forms as the trigger name.
    /// </summary>
    [GeneratedRegex(@"\bON\s+(?:(?:\[(?<schema>[^\]]+)\]|(?<schema>[\w]+))\.)?(?:\[(?<table>[^\]]+)\]|(?<table>[\w]+))", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex OnClausePattern();

    /// <summary>
    /// Only the first match is used, and FOR and AFTER both map to TriggerTiming.After.
    /// </summary>
    [GeneratedRegex(@"\b(FOR|AFTER|INSTEAD\s+OF)\b", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TimingPattern();

    [GeneratedRegex(@"\b(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex OperationPattern();

    [GeneratedRegex(@"\bAS\b", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex AsKeywordPattern();

    [GeneratedRegex(@"\b(CREATE(\s+OR\s+ALTER)?|ALTER)\s+TRIGGER\b", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex IsTriggerStatementPattern();

    /// <summary>
    /// RightToLeft makes Match return the last trigger keyword in the text, which is the one
    /// nearest the cursor.
    /// </summary>
    [GeneratedRegex(@"\b(CREATE(\s+OR\s+ALTER)?|ALTER)\s+TRIGGER\b", RegexOptions.IgnoreCase | RegexOptions.RightToLeft)]
    private static partial Regex TriggerStatementStartPattern();

    public static TriggerContext? Extract(string sql, int position)
    {
        if (string.IsNullOrEmpty(sql))
        {
            return null;
        }

        // Clamps the cursor into 0..sql.Length so the range slice cannot throw; a position of 500
        // on a 100-character script keeps the whole script.
        var pos = Math.Max(0, Math.Min(position, sql.Length));
        var textBeforeCursor = sql[..pos];

        var strippedText = TSqlCommentStripper.Strip(textBeforeCursor);

        // Null when the current batch before the cursor holds no trigger keyword, so a cursor
        // outside any trigger yields no context.
        var triggerStatementBeforeCursor = GetTriggerStatement(strippedText);
        if (triggerStatementBeforeCursor is null)
        {
            return null;
        }

        return ExtractFromTriggerStatement(triggerStatementBeforeCursor, sql, position);
    }

    private static string? GetTriggerStatement(string strippedText)
    {
        // Only the batch after the last GO is searched, so a trigger that ended before an earlier
        // GO is not picked up for a cursor in a later batch.
        var lastBatchStart = FindLastBatchStart(strippedText);
        var textToSearch = lastBatchStart >= 0
            ? strippedText[lastBatchStart..]
            : strippedText;

        var triggerStartMatch = TriggerStatementStartPattern().Match(textToSearch);
        if (!triggerStartMatch.Success)
        {
            return null;
        }

        return textToSearch[triggerStartMatch.Index..];
    }

    private static int FindLastBatchStart(string text)
    {
        // GO must stand alone on its line, optionally followed by a repeat count. Without
        // Multiline, ^ and $ mean the ends of the string, so the [\r\n] alternatives mark the line
        // breaks. RightToLeft returns the last GO.
        var gomatch = System.Text.RegularExpressions.Regex.Match(text, @"(^|[\r\n])[\t ]*GO[\t ]*(\d+)?[\t ]*([\r\n]|$)", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
        if (!gomatch.Success)
        {
            return -1;
        }

        // The index just past the match, which includes the trailing line break: for
        // "A\nGO\nCREATE", the match "\nGO\n" starts at 1 with length 4, giving 5.
        return gomatch.Index + gomatch.Length;
    }

    private static TriggerContext ExtractFromTriggerStatement(string statementBeforeCursor, string fullSql, int position)
    {
        // True when the fragment begins with CREATE (including CREATE OR ALTER); otherwise the
        // statement is treated as ALTER.
        var isCreate = statementBeforeCursor.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase);

        string? triggerName = null;
        string? triggerSchema = null;
        var defMatch = TriggerDefinitionPattern().Match(statementBeforeCursor);
        if (defMatch.Success)
        {
            triggerSchema = GetNamedGroupValue(defMatch, "schema");
            triggerName = GetNamedGroupValue(defMatch, "name");
        }

        string? targetTableName = null;
        string? targetTableSchema = null;
        var onMatch = OnClausePattern().Match(statementBeforeCursor);
        if (onMatch.Success)
        {
            targetTableSchema = GetNamedGroupValue(onMatch, "schema");
            targetTableName = GetNamedGroupValue(onMatch, "table");
        }

        var timing = TriggerTiming.Unknown;
        var timingMatch = TimingPattern().Match(statementBeforeCursor);
        if (timingMatch.Success)
        {
            var timingText = timingMatch.Groups[1].Value.ToUpperInvariant();
            // INSTEAD OF may have any whitespace between its words, so it is recognised by its
            // prefix rather than by exact text.
            timing = timingText switch
            {
                "FOR" or "AFTER" => TriggerTiming.After,
                _ when timingText.StartsWith("INSTEAD", StringComparison.OrdinalIgnoreCase) => TriggerTiming.InsteadOf,
                _ => TriggerTiming.Unknown
            };
        }

        // The first AS that follows ON and also follows the timing keyword, if there is one,
        // counts as the body start. For "ON t AFTER INSERT AS SEL", ON is at 0, AFTER at 5
        // and AS at 18, so the cursor is in the body. An AS at or before the timing keyword, as in
        // WITH EXECUTE AS OWNER, does not count. With no timing keyword, timingPosition is -1 and
        // any AS after ON qualifies.
        var isInTriggerBody = false;
        var bodyStart = -1;
        foreach (Match asMatch in AsKeywordPattern().Matches(statementBeforeCursor))
        {
            var asIndex = asMatch.Index;

            var onPosition = onMatch.Success ? onMatch.Index : -1;
            var timingPosition = timingMatch.Success ? timingMatch.Index : -1;

            if (onPosition >= 0 && asIndex > onPosition)
            {
                var isOperationAs = timingPosition >= 0 && asIndex <= timingPosition;

                if (!isOperationAs)
                {
                    isInTriggerBody = true;
                    bodyStart = asIndex;
                    break;
                }
            }
        }

        var operations = TriggerOperation.None;
        // Every INSERT, UPDATE or DELETE word before the body AS (or up to the cursor when no
        // body has begun) is ORed in, so "AFTER INSERT, UPDATE" gives Insert | Update.
        foreach (Match match in OperationPattern().Matches(statementBeforeCursor))
        {
            if (bodyStart >= 0 && match.Index > bodyStart)
            {
                break;
            }

            var opText = match.Groups[1].Value.ToUpperInvariant();
            operations |= opText switch
            {
                "INSERT" => TriggerOperation.Insert,
                "UPDATE" => TriggerOperation.Update,
                "DELETE" => TriggerOperation.Delete,
                _ => TriggerOperation.None
            };
        }

        return new TriggerContext
        {
            TriggerName = triggerName,
            TriggerSchema = triggerSchema,
            TargetTableName = targetTableName,
            TargetTableSchema = targetTableSchema,
            Operations = operations,
            Timing = timing,
            IsInTriggerBody = isInTriggerBody,
            IsCreate = isCreate
        };
    }

    /// <summary>
    /// Captures from both alternatives of a duplicated group name collect in one group, so the
    /// first non-empty capture is returned. The result is null when neither alternative captured,
    /// as when no schema is written.
    /// </summary>
    private static string? GetNamedGroupValue(Match match, string groupName)
    {
        var group = match.Groups[groupName];
        if (!group.Success)
        {
            return null;
        }

        foreach (System.Text.RegularExpressions.Capture capture in group.Captures)
        {
            if (!string.IsNullOrEmpty(capture.Value))
            {
                return capture.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null when the context reports inserted as unavailable. Otherwise the pseudo-table
    /// lists the target table as its only source when one could be built, or has null sources.
    /// </summary>
    public static TableReference? CreateInsertedTableReference(TriggerContext context)
    {
        if (!context.IsInsertedTableAvailable)
        {
            return null;
        }

        var targetTable = context.GetTargetTableReference();
        return new TableReference
        {
            Name = "inserted",
            SourceType = TableSourceType.TriggerPseudoTable,
            SourceTables = targetTable != null ? [targetTable] : null
        };
    }

    /// <summary>
    /// Mirrors CreateInsertedTableReference for the deleted pseudo-table, gated by
    /// IsDeletedTableAvailable instead.
    /// </summary>
    public static TableReference? CreateDeletedTableReference(TriggerContext context)
    {
        if (!context.IsDeletedTableAvailable)
        {
            return null;
        }

        var targetTable = context.GetTargetTableReference();
        return new TableReference
        {
            Name = "deleted",
            SourceType = TableSourceType.TriggerPseudoTable,
            SourceTables = targetTable != null ? [targetTable] : null
        };
    }
}
