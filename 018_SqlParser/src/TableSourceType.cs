/*
 * Tells where a FROM-clause source comes from. Only Table names a catalog object; the rest come
 * from the query text, the session or the engine, so resolving a name depends on this value.
 */
namespace SqlParser;

/// <summary>
/// Types of table sources in FROM clauses for table resolution.
/// </summary>
public enum TableSourceType
{
    Table,                      // Regular table from database
    TableValuedFunction,        // TVF: SELECT * FROM dbo.f_get_data()
    DerivedTable,               // Subquery: SELECT * FROM (SELECT ...) AS x
    CommonTableExpression,      // CTE: WITH cte AS (...) SELECT * FROM cte
    TableVariable,              // Table variable: DECLARE @x TABLE (...)
    TemporaryTable,             // Temp: SELECT * FROM #MyTemp
    PivotTable,                 // PIVOT/UNPIVOT result
    TriggerPseudoTable          // Trigger pseudo-table: inserted, deleted
}
