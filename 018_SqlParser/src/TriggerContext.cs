/*
 * Holds what is known about the CREATE or ALTER TRIGGER statement around the cursor: the trigger
 * and target table names, the operations as flags, the timing, and whether the cursor is in the
 * body. The two availability properties are derived from these. Both require IsInTriggerBody. An
 * Update flag makes both INSERTED and DELETED available, so Update alone or Insert|Delete each
 * turn both on. GetTargetTableReference turns the target table fields into a TableReference.
 */
namespace SqlParser;

/// <summary>
/// Represents information about the trigger context in which a SQL statement is being executed.
/// Used to provide context-aware completions for trigger-specific functions like COLUMNS_UPDATED.
/// </summary>
public record TriggerContext
{
  /// <summary>
  /// Gets the name of the trigger (if known).
  /// </summary>
  public string? TriggerName { get; init; }

  /// <summary>
  /// Gets the schema name of the trigger (if known).
  /// </summary>
  public string? TriggerSchema { get; init; }

  /// <summary>
  /// Gets the name of the table the trigger is defined on.
  /// </summary>
  public string? TargetTableName { get; init; }

  /// <summary>
  /// Gets the schema name of the table the trigger is defined on.
  /// </summary>
  public string? TargetTableSchema { get; init; }

  /// <summary>
  /// Gets the trigger operation types (INSERT, UPDATE, DELETE, or combinations).
  /// </summary>
  public TriggerOperation Operations { get; init; }

  /// <summary>
  /// Gets the trigger timing (AFTER or INSTEAD OF).
  /// </summary>
  public TriggerTiming Timing { get; init; }

  /// <summary>
  /// Gets whether the cursor is inside the trigger body (between BEGIN and END or after AS).
  /// </summary>
  public bool IsInTriggerBody { get; init; }

  /// <summary>
  /// Gets whether this is a CREATE TRIGGER statement (vs ALTER TRIGGER).
  /// </summary>
  public bool IsCreate { get; init; }

  /// <summary>
  /// Gets whether the INSERTED table is available in the current context.
  /// True for AFTER INSERT, AFTER UPDATE, or INSTEAD OF INSERT/UPDATE triggers.
  /// </summary>
  public bool IsInsertedTableAvailable => IsInTriggerBody &&
    (Operations.HasFlag(TriggerOperation.Insert) || Operations.HasFlag(TriggerOperation.Update));

  /// <summary>
  /// Gets whether the DELETED table is available in the current context.
  /// True for AFTER DELETE, AFTER UPDATE, or INSTEAD OF DELETE/UPDATE triggers.
  /// </summary>
  public bool IsDeletedTableAvailable => IsInTriggerBody &&
    (Operations.HasFlag(TriggerOperation.Delete) || Operations.HasFlag(TriggerOperation.Update));

  /// <summary>
  /// Gets a TableReference for the target table, if known.
  /// </summary>
  /// <returns>A TableReference for the target table, or null if unknown.</returns>
  public TableReference? GetTargetTableReference()
  {
    // A null or empty target name gives null rather than a reference with no name; a missing
    // schema alone does not.
    if (string.IsNullOrEmpty(TargetTableName))
      return null;

    // A new reference is built on every call and marked as a plain table, with Schema left null
    // when it is unknown.
    return new TableReference
    {
      Name = TargetTableName,
      Schema = TargetTableSchema,
      SourceType = TableSourceType.Table
    };
  }
}
