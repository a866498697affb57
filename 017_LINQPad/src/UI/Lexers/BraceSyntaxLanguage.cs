/*
 * Adds collapsible outlining for brace-delimited code and #region blocks. On a background parse,
 * the registered parser builds a BraceOutliningSource from the document's current snapshot. The
 * outliner then takes that source from the document's ParseData and maps it onto whichever
 * snapshot is requested. Collapsed regions show quick info through the registered provider.
 */
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Implementation;
using QuaneniaSoftware.Text.Parsing;
using QuaneniaSoftware.Text.Parsing.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation;
using LINQPad.UI.Lexing;

namespace LINQPad.UI.Lexers;

class BraceSyntaxLanguage : SimpleSyntaxLanguage
{
	public BraceSyntaxLanguage(string langdefName) : base(langdefName)
	{
		// The loaded langdef's lexer supplies the token keys, such as "OpenCurlyBrace", that
		// BraceOutliningSource matches on.
		LanguageLoaderUI.InitializeLanguage(this, langdefName);

		RegisterService<IParser>(new BraceOutliningParser());
		RegisterService<IOutliner>(new BraceOutliner());
		RegisterService(new CollapsedRegionQuickInfoProvider());
	}
}

class BraceOutliningParser() : ParserBase("OutliningParser")
{
	public override IParseData? Parse(IParseRequest request) =>
		request.Snapshot is null ? null :
		new BraceOutliningSource(request.Snapshot.Document.CurrentSnapshot);
}

// Adds outlining for languages with braces.
class BraceOutliner : IOutliner
{
	public IOutliningSource? GetOutliningSource(QuaneniaSoftware.Text.ITextSnapshot snapshot)
	{
		if (snapshot.Document is QuaneniaSoftware.Text.ICodeDocument document &&
			document.ParseData is BraceOutliningSource source)
		{
			// The source was built from an earlier snapshot, so its ranges are mapped onto the
			// requested one.
			source.TranslateTo(snapshot);
			return source;
		}
		else
			return null;
	}

	public AutomaticOutliningUpdateTrigger UpdateTrigger => AutomaticOutliningUpdateTrigger.BackgroundParse;
}

class BraceOutliningSource : RangeOutliningSourceBase, QuaneniaSoftware.Text.Parsing.IParseData
{
	static readonly OutliningNodeDefinition _braceDefinition = new("Brace") { IsImplementation = true };

	// This is based on FoldingRegionsOutliningSource in the SDK, with brace-matching added
	public BraceOutliningSource(QuaneniaSoftware.Text.ITextSnapshot snapshot) : base(snapshot)
	{
		// These stacks hold the start offsets of unmatched openers, so each closer pairs with the
		// most recent one (innermost first).
		var braceStack = new Stack<int>();
		var regionStack = new Stack<int>();
		var snapshotReader = snapshot.GetReader(0);

		while (!snapshotReader.IsAtSnapshotEnd)
		{
			var token = snapshotReader.ReadToken();
			if (token is null)
				break;

			switch (token.Key)
			{
				case "OpenCurlyBrace":
					braceStack.Push(token.StartOffset);
					continue;
				
				case "CloseCurlyBrace":
					if (braceStack.Count > 0)
					{
						var start = braceStack.Pop();
						if (snapshot.OffsetToPosition(start).Line < snapshot.OffsetToPosition(token.EndOffset).Line - 1)
							AddNode(new TextRange(start, token.EndOffset), _braceDefinition);
					}

					continue;

				case "RegionPreprocessorDirective":
					regionStack.Push(token.StartOffset);
					continue;

				// An #endregion with no open region matches no case and is ignored.
				case "EndRegionPreprocessorDirective" when regionStack.Count > 0:
					var startOffset = regionStack.Pop();
					var line = snapshot.OffsetToPosition(startOffset).Line;
					// The collapsed text is the rest of the directive line, so "#region Helpers"
					// shows as " Helpers ".
					var regionText = snapshot.Lines[line].Text.Replace("#region", "").Trim();
					AddNode(new TextRange(startOffset, token.EndOffset), new OutliningNodeDefinition("Region")
					{
						IsImplementation = true,
						DefaultCollapsedContent = " " + regionText + " "
					});
					break;
			}
		}

		// Each brace left unclosed becomes an open node that runs to the end of the document.
		while (braceStack.Count > 0)
			AddOpenNode(braceStack.Pop(), _braceDefinition);
	}
}
