namespace LINQPad.RemoteGrid;

/// <summary>
/// A value that stays in the query process (an object or a collection): its text, shown as a link that dumps it; for a
/// collection, its number of items (-1 when unknown).
/// </summary>
public record RemoteValue (string Text, bool IsLink, bool IsCollection, int ItemCount, bool IsEditable);
