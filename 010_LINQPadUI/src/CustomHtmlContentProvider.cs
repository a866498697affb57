using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;

namespace LINQPad.UI;

/// <summary>
/// Quick-info content from HTML that is made when the tip is shown (quick info, diagnostics and hints put together).
/// </summary>
class CustomHtmlContentProvider (Func<string> getHtml) : HtmlContentProvider (getHtml)
{
}
