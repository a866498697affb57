/*
 * Bit values combine: Insert | Update is 3, all three give 7, and None is 0.
 */
namespace SqlParser;

/// <summary>
/// Operation types that can trigger an event (used for flags - can be combined).
/// </summary>
[Flags]
public enum TriggerOperation
{
    None = 0,
    Insert = 1,
    Update = 2,
    Delete = 4
}
