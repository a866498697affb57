/*
 * Caller settings for one completion request: whether items that do not match the word being
 * typed are dropped (by default they are only ranked after the matching ones) and how many items
 * are returned at most.
 */
namespace SqlParser.Completion;

public sealed class CompletionOptions
{
    public static CompletionOptions Default { get; } = new();

    public bool FilterByPrefix { get; init; }

    public int MaxItems { get; init; } = 1000;
}
