/*
 * One completion suggestion: the label shown in the list, its kind, a detail line (for tables the
 * fully qualified name, for columns the type and owning table, for functions the return type) and
 * the text to insert, escaped for the dialect when a parser is given. The static factories build
 * an item from each kind of source the providers read.
 */
namespace SqlParser.Completion;

public sealed class CompletionItem
{
    public required string Label { get; init; }

    public CompletionItemKind Kind { get; init; }

    public string? Detail { get; init; }

    public string? Documentation { get; init; }

    public string InsertText { get; init; } = string.Empty;

    public override string ToString() => $"{Kind}: {Label}";

    public static CompletionItem ForColumn(ColumnReference column, ISqlParser? parser)
    {
        var owner = column.Table?.ReferenceName;
        var detail = string.IsNullOrEmpty(owner) ? column.Name : owner + "." + column.Name;
        if (!string.IsNullOrEmpty(column.DataType))
            detail += " (" + column.DataType + ")";

        return new CompletionItem
        {
            Label = column.Name,
            Kind = CompletionItemKind.Column,
            Detail = detail,
            InsertText = Escape(column.Name, parser)
        };
    }

    public static CompletionItem ForKeyword(string keyword) => new()
    {
        Label = keyword,
        Kind = CompletionItemKind.Keyword,
        Detail = "Keyword",
        InsertText = keyword
    };

    public static CompletionItem ForTable(TableReference table, ISqlParser? parser) => new()
    {
        Label = table.Name,
        Kind = table.SourceType == TableSourceType.TableValuedFunction ? CompletionItemKind.TableValuedFunction : CompletionItemKind.Table,
        Detail = table.FullyQualifiedName,
        Documentation = table.SourceType switch
        {
            TableSourceType.CommonTableExpression => "Common table expression",
            TableSourceType.DerivedTable => "Derived table",
            TableSourceType.TriggerPseudoTable => "Trigger pseudo-table",
            TableSourceType.TableVariable => "Table variable",
            TableSourceType.TemporaryTable => "Temporary table",
            _ => null
        },
        InsertText = table.SourceType is TableSourceType.TableVariable or TableSourceType.TemporaryTable
            ? table.Name
            : Escape(table.Name, parser)
    };

    /// <summary>
    /// A table, view, function or synonym from the schema. When the user has typed a schema
    /// qualifier (schemaFilter), only the object name is inserted; otherwise the schema is written
    /// in front of it.
    /// </summary>
    public static CompletionItem ForSchemaTable(TabularSourceInfo source, string? schemaFilter, ISqlParser? parser) => new()
    {
        Label = source.Name,
        Kind = source.ObjectType switch
        {
            TabularSourceType.View => CompletionItemKind.View,
            TabularSourceType.TableValuedFunction => CompletionItemKind.TableValuedFunction,
            TabularSourceType.Synonym => CompletionItemKind.Synonym,
            _ => CompletionItemKind.Table
        },
        Detail = source.FullyQualifiedName,
        InsertText = Qualify(source.Schema, source.Name, schemaFilter, parser)
    };

    public static CompletionItem ForAlias(TableReference table, ISqlParser parser) => new()
    {
        Label = table.Alias ?? table.Name,
        Kind = CompletionItemKind.Alias,
        Detail = "Alias for " + table.FullyQualifiedName,
        InsertText = Escape(table.Alias ?? table.Name, parser)
    };

    public static CompletionItem ForVariable(VariableReference variable) => new()
    {
        Label = variable.Name,
        Kind = CompletionItemKind.Variable,
        Detail = variable.DataType,
        InsertText = variable.Name
    };

    public static CompletionItem ForBuiltInFunction(BuiltInFunctionInfo function) => new()
    {
        Label = function.Name,
        Kind = function.Category == BuiltInFunctionCategory.Aggregate ? CompletionItemKind.AggregateFunction : CompletionItemKind.ScalarFunction,
        Detail = function.ReturnType,
        Documentation = function.Description,
        InsertText = function.Name
    };

    public static CompletionItem ForSchemaFunction(SchemaFunctionInfo function, string? schemaFilter, ISqlParser? parser) => new()
    {
        Label = function.Name,
        Kind = function.FunctionType == SchemaFunctionType.Aggregate ? CompletionItemKind.AggregateFunction : CompletionItemKind.ScalarFunction,
        Detail = string.IsNullOrEmpty(function.ReturnType) ? function.FullyQualifiedName : function.FullyQualifiedName + " → " + function.ReturnType,
        Documentation = function.Description,
        InsertText = Qualify(function.Schema, function.Name, schemaFilter, parser)
    };

    private static string Escape(string name, ISqlParser? parser) => parser?.EscapeIfNeeded(name) ?? name;

    private static string Qualify(string? schema, string name, string? schemaFilter, ISqlParser? parser)
        => string.IsNullOrEmpty(schemaFilter) && !string.IsNullOrEmpty(schema)
            ? Escape(schema, parser) + "." + Escape(name, parser)
            : Escape(name, parser);
}
