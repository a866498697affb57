namespace LINQPad;

/// <summary>
/// The category of a semantic highlight (see <see cref="HighlightInfo"/>).
/// </summary>
public enum SemanticHighlightKind
{
}
