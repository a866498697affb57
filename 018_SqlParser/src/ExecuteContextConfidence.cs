namespace SqlParser;

/// <summary>
/// Confidence level that a procedure call is an EXECUTE statement (not INSERT...EXEC).
/// </summary>
public enum ExecuteContextConfidence
{
    /// <summary>
    /// High confidence - explicit EXECUTE/EXEC or strong indicators.
    /// </summary>
    Certain,

    /// <summary>
    /// Moderate confidence - standalone procedure call without explicit EXECUTE.
    /// </summary>
    Likely,

    /// <summary>
    /// Low confidence - uncertain context, might be INSERT...EXEC.
    /// </summary>
    Possible
}
