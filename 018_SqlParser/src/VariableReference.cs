namespace SqlParser;

/// <summary>
/// Represents a SQL variable reference.
/// Used for batch-scoped tracking of DECLARE variables (SQL Server, PostgreSQL, MySQL)
/// or procedure/function parameters (PostgreSQL, MySQL).
/// </summary>
public class VariableReference
{
  /// <summary>
  /// Gets the name of the variable (without the @ or : prefix).
  /// </summary>
  public string Name { get; init; } = string.Empty;

  /// <summary>
  /// Gets the declared data type of the variable (if known).
  /// </summary>
  public string? DataType { get; init; }

  /// <summary>
  /// Gets the character position in the source text where this variable was declared.
  /// Used to filter variables by scope position - variables can only be used after their DECLARE statement.
  /// </summary>
  public int DeclarationPosition { get; init; }

  /// <summary>
  /// Gets whether this is a table variable (DECLARE @var TABLE (...)).
  /// </summary>
  public bool IsTableVariable { get; init; }
}
