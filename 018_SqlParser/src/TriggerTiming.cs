/*
 * When a trigger fires relative to its statement; Unknown is value 0.
 */
namespace SqlParser;

/// <summary>
/// Trigger timing in SQL Server.
/// </summary>
public enum TriggerTiming
{
    Unknown,
    After,
    InsteadOf
}
