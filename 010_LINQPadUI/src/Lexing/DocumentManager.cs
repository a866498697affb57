namespace LINQPad.UI.Lexing;

/// <summary>
/// Keeps the documents that the editor's language services work on, one per open query editor. The languages that
/// use the program's language services (RoslynSyntaxLanguage) are made with the editor's document manager.
/// </summary>
class DocumentManager
{
}
