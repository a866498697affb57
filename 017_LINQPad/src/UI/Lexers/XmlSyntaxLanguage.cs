/*
 * Adds collapsible outlining for XML elements. On a background parse, the parser builds an
 * XmlOutliningSource from the current snapshot, and the outliner maps that source onto the
 * requested snapshot. Elements are tracked on a stack keyed by tag name, so an end tag can close
 * the nearest open element with a matching name.
 */
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Lexing;
using QuaneniaSoftware.Text.Parsing;
using QuaneniaSoftware.Text.Parsing.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation;
using LINQPad.UI.Lexing;

namespace LINQPad.UI.Lexers;

class XmlSyntaxLanguage : SimpleSyntaxLanguage
{
	public XmlSyntaxLanguage() : base("Xml")
	{
		LanguageLoaderUI.InitializeLanguage(this, "Xml");

		RegisterService<IParser>(new XmlOutliningParser());
		RegisterService<IOutliner>(new XmlOutliner());
		RegisterService(new CollapsedRegionQuickInfoProvider());
	}
}

class XmlOutliningParser() : ParserBase("OutliningParser")
{
	public override IParseData? Parse(IParseRequest request) =>
		request.Snapshot is not null ? new XmlOutliningSource(request.Snapshot.Document.CurrentSnapshot) : null;
}

class XmlOutliner : IOutliner
{
	public IOutliningSource? GetOutliningSource(ITextSnapshot snapshot)
	{
		if (snapshot.Document is ICodeDocument document &&
			document.ParseData is XmlOutliningSource source)
		{
			source.TranslateTo(snapshot);
			return source;
		}

		return null;
	}

	public AutomaticOutliningUpdateTrigger UpdateTrigger => AutomaticOutliningUpdateTrigger.BackgroundParse;
}

class XmlOutliningSource : RangeOutliningSourceBase, IParseData
{
	/// <summary>
	/// StartOffset is the offset of the tag-name token, so the outlined range begins at the name
	/// rather than at the '&lt;'.
	/// </summary>
	record ElementInfo(int StartOffset, string Name);

	public XmlOutliningSource(ITextSnapshot snapshot) : base(snapshot)
	{
		// Optimization
		if (snapshot.Length > SimpleSyntaxLanguage.OutliningMaxLengthForXmlJson)
			return;

		var nodeStack = new Stack<ElementInfo>();
		var reader = snapshot.GetReader(0);
		while (!reader.IsAtSnapshotEnd)
		{
			var token = reader.ReadToken();
			if (token is null)
				break;

			switch (token.Key)
			{
				case "StartTagName":
					nodeStack.Push(new ElementInfo(token.StartOffset, snapshot.GetSubstring(token.TextRange)));
					break;

				case "StartTagEndDelimiter":
					var text = snapshot.GetSubstring(token.TextRange).Trim();

					// A "/>" delimiter means the element has no end tag, so it is removed from the
					// stack.
					if (text.StartsWith('/'))
						// End start tag, empty
						if (nodeStack.Count > 0)
							nodeStack.Pop();

					break;

				case "EndTagText":
					// End tag
					var name = snapshot.GetSubstring(token.TextRange).Trim();
					// The stack enumerates from the top, and loops counts the matched element plus
					// every element above it. For example, with a, b, c open (c on top), </a>
					// gives loops = 3 and pops c, b and a, discarding the unclosed inner elements.
					// If no name matches, the stack is left unchanged.
					var loops = 1;
					foreach (var nodeInfo in nodeStack)
					{
						// The stored name is trimmed here as well so that it compares equally with
						// the trimmed end-tag text.
						if (nodeInfo.Name.Trim() == name)
						{
							for (var i = 0; i < loops; i++)
								nodeStack.Pop();

							// Add region between declaration offset and this offset
							if (snapshot.OffsetToPosition(nodeInfo.StartOffset).Line < snapshot.OffsetToPosition(token.EndOffset).Line - 1)
								AddNode(new TextRange(nodeInfo.StartOffset, token.EndOffset), new OutliningNodeDefinition("Element")
								{
									DefaultCollapsedContent = nodeInfo.Name,
									IsImplementation = true
								});

							// Leaving the foreach is required: the stack has just been popped, and
							// continuing to enumerate a modified Stack throws
							// InvalidOperationException.
							break;
						}

						loops++;
					}

					break;
			}
		}
	}
}
