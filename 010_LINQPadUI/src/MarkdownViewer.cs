namespace LINQPad.UI;

/// <summary>
/// Shows markdown text (as the AI features write it): headings, paragraphs (a line each), bullets, fenced code and
/// the inline **bold**, *italic* and `code`. Setting Markdown replaces the document.
/// </summary>
class MarkdownViewer : FlowDocumentScrollViewer
{
	string _markdown = "";
	Thickness _pagePadding;

	public MarkdownViewer () => Document = new FlowDocument();

	public string Markdown
	{
		get => _markdown;
		set
		{
			_markdown = value ?? "";
			Document = Render (_markdown);
		}
	}

	/// <summary>The padding of the document inside the viewer.</summary>
	public Thickness PagePadding
	{
		get => _pagePadding;
		set => Document.PagePadding = _pagePadding = value;
	}

	public void ScrollToEnd () => this.FindVisualChildren<ScrollViewer>().FirstOrDefault()?.ScrollToEnd();

	FlowDocument Render (string markdown)
	{
		var doc = new FlowDocument { PagePadding = _pagePadding, FontFamily = FontFamily, FontSize = FontSize, TextAlignment = TextAlignment.Left };
		var lines = markdown.Replace ("\r\n", "\n").Split ('\n');
		List list = null;
		for (int i = 0; i < lines.Length; i++)
		{
			var line = lines[i];
			if (line.TrimStart().StartsWith ("```"))
			{
				var code = lines.Skip (i + 1).TakeWhile (l => !l.TrimStart().StartsWith ("```")).ToArray();
				i += code.Length + 1;
				doc.Blocks.Add (new Paragraph (new Run (string.Join ("\n", code))) { FontFamily = ThemerX.FixedFontFamily });
				list = null;
			}
			else if (Regex.Match (line, @"^\s*[-*•]\s+(.*)") is { Success: true } bullet)
			{
				if (list == null) doc.Blocks.Add (list = new List { MarkerStyle = TextMarkerStyle.Disc, Margin = new Thickness (0) });
				list.ListItems.Add (new ListItem (Inline (bullet.Groups[1].Value, new Paragraph())));
			}
			else if (line.Trim().Length > 0)
			{
				var heading = Regex.Match (line, @"^(#+)\s+(.*)");
				var para = Inline (heading.Success ? heading.Groups[2].Value : line, new Paragraph { Margin = new Thickness (0, 0, 0, 4) });
				if (heading.Success) para.FontWeight = FontWeights.Bold;
				doc.Blocks.Add (para);
				list = null;
			}
		}
		return doc;
	}

	/// <summary>Adds the text to the paragraph, with **bold**, *italic* and `code` spans.</summary>
	static Paragraph Inline (string text, Paragraph para)
	{
		foreach (var part in Regex.Split (text, @"(\*\*[^*]+\*\*|`[^`]+`|\*[^*\s][^*]*\*)").Where (p => p.Length > 0))
			para.Inlines.Add (
				part.StartsWith ("**") && part.Length > 4 ? new Bold (new Run (part[2..^2])) :
				part.StartsWith ('`') && part.Length > 2 ? new Run (part[1..^1]) { FontFamily = ThemerX.FixedFontFamily } :
				part.StartsWith ('*') && part.Length > 2 ? new Italic (new Run (part[1..^1])) :
				new Run (part));
		return para;
	}
}
