/*
 * What a derived table, CTE body or anchor query exposes: the names of its select-list columns,
 * the tables it reads from (filled when its select list uses a wildcard), and whether it does.
 */
namespace SqlParser.Core;

internal sealed class DerivedTableAnalysisResult
{
    public static DerivedTableAnalysisResult Empty { get; } = new();

    public List<string>? ExposedColumns { get; init; }

    public IReadOnlyList<TableReference>? SourceTables { get; init; }

    public bool HasSelectStar { get; init; }
}
