/*
 * Adds collapsible outlining for JSON objects and arrays. On a background parse, the parser builds
 * a JsonOutliningSource from the current snapshot. The outliner takes it from the document's
 * ParseData and maps it onto the requested snapshot. The language's langdef supplies the
 * ObjectStart and ArrayStart tokens that are matched.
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

class JsonSyntaxLanguage : SimpleSyntaxLanguage
{
	public JsonSyntaxLanguage() : base("Json")
	{
		LanguageLoaderUI.InitializeLanguage(this, "Json");

		RegisterService<IParser>(new JsonOutliningParser());
		RegisterService<IOutliner>(new JsonOutliner());
		RegisterService(new CollapsedRegionQuickInfoProvider());
	}
}

class JsonOutliningParser() : ParserBase("OutliningParser")
{
	public override IParseData? Parse(IParseRequest request) =>
		request.Snapshot is not null ? new JsonOutliningSource(request.Snapshot.Document.CurrentSnapshot) : null;
}

class JsonOutliner : IOutliner
{
	public IOutliningSource? GetOutliningSource(ITextSnapshot snapshot)
	{
		if (snapshot.Document is ICodeDocument document &&
			document.ParseData is JsonOutliningSource source)
		{
			source.TranslateTo(snapshot);
			return source;
		}

		return null;
	}

	public AutomaticOutliningUpdateTrigger UpdateTrigger => AutomaticOutliningUpdateTrigger.BackgroundParse;
}

class JsonOutliningSource : RangeOutliningSourceBase, IParseData
{
	static readonly OutliningNodeDefinition braceDefinition = new("Brace") { IsImplementation = true };

	public JsonOutliningSource(ITextSnapshot snapshot) : base(snapshot)
	{
		// Objects and arrays share one stack, so a closing token pairs with the most recent opener
		// whatever its kind.
		var stack = new Stack<int>();
		var reader = snapshot.GetReader(0);

		while (!reader.IsAtSnapshotEnd)
		{
			var token = reader.ReadToken();
			if (token is null)
				break;

			switch (token.Key)
			{
				case "ObjectStart":
				case "ArrayStart":
					stack.Push(token.StartOffset);
					continue;
				
				// The guard applies to both patterns, so a closer with nothing open is ignored.
				case "ObjectEnd" or "ArrayEnd" when stack.Count > 0:
					var start = stack.Pop();
					// As with braces, a node needs at least one line between the opener and the
					// closer.
					if (snapshot.OffsetToPosition(start).Line < snapshot.OffsetToPosition(token.EndOffset).Line - 1)
						AddNode(new TextRange(start, token.EndOffset), braceDefinition);
					
					break;
			}
		}

		// Every unclosed opener becomes an open node.
		while (stack.Count > 0)
		{
			var openOffset = stack.Pop();
			AddOpenNode(openOffset, braceDefinition);
		}
	}
}
