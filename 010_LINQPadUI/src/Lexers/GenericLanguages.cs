/*
 * Provides code outlining for JSON and XML. Each outliner takes the document's parse data if it is
 * the matching source type, translates it to the requested snapshot and returns it, and it updates
 * after each parse. The XML parser builds its source from the document's current snapshot. Both
 * sources read tokens from offset 0 and pair open and close tokens with a stack.
 */
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Lexing;
using QuaneniaSoftware.Text.Parsing;
using QuaneniaSoftware.Text.Parsing.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation;
using LINQPad.LanguageServices;
using LINQPad.UI.Lexing;
using System.Collections.Generic;

namespace LINQPad.UI.Lexers;

class JsonOutliner : IOutliner
{
	public IOutliningSource GetOutliningSource( ITextSnapshot snapshot)
	{
		// Returns null when the parse data is missing or is not a JSON source.
		if( snapshot.Document is ICodeDocument doc && doc.ParseData is JsonOutliningSource outliningSource)
		{
			outliningSource.TranslateTo( snapshot);
			return outliningSource;
		}
		return null!;
	}

	public AutomaticOutliningUpdateTrigger UpdateTrigger => AutomaticOutliningUpdateTrigger.OnParse;
}

class JsonOutliningSource : RangeOutliningSourceBase, IParseData
#pragma warning restore CA1001
{
	/// <summary>
	/// A single node definition that every JSON brace region shares, marked as implementation.
	/// </summary>
	static OutliningNodeDefinition braceDefinition;

	static JsonOutliningSource()
	{
		braceDefinition = new OutliningNodeDefinition( "Brace");
		braceDefinition.IsImplementation = true;
	}

	public JsonOutliningSource( ITextSnapshot snapshot) : base( snapshot)
	{
		// Holds the start offsets of the brackets and braces that are still open.
		var stack = new Stack<int>();
		IToken token;

		var reader = snapshot.GetReader( 0);
		while( !reader.IsAtSnapshotEnd)
		{
			token = reader.ReadToken()!;
			if( token is null)
				break;

			switch( token.Key)
			{
				case "ObjectStart" or "ArrayStart":
					stack.Push( token.StartOffset);
					break;
				case "ObjectEnd" or "ArrayEnd":
					if( stack.Count > 0)
					{
						var start = stack.Pop();

						//When json is minified we don't support further outlining
						if( snapshot.OffsetToPosition( start).Line < snapshot.OffsetToPosition( token.EndOffset).Line - 1)
							AddNode( new TextRange( start, token.EndOffset), braceDefinition);
					}
					break;
			}
		}

		// Only the innermost unclosed bracket becomes an open node; any others still on the stack
		// are dropped.
		if( stack.Count > 0)
		{
			var start = stack.Pop();

			AddOpenNode( start, braceDefinition);
		}
	}
}

class XmlSyntaxLanguage : SimpleSyntaxLanguage
{
	public XmlSyntaxLanguage() : base( "Xml")
	{
		LanguageLoaderUI.InitializeLanguage( this, "Xml");

		RegisterService<IParser>( new XmlOutliningParser());
		RegisterService<IOutliner>( new XmlOutliner());
		RegisterService<CollapsedRegionQuickInfoProvider>( new CollapsedRegionQuickInfoProvider());
	}
}

class XmlOutliningParser : ParserBase
{
	public XmlOutliningParser() : base( "OutliningParser")
	{
	}

	public override IParseData Parse( IParseRequest request)
	{
		// Parses the document's current snapshot rather than the request's own snapshot.
		return request.Snapshot != null
			? new XmlOutliningSource( request.Snapshot.Document.CurrentSnapshot)
			: null!;
	}
}

class XmlOutliner : IOutliner
{
	public IOutliningSource GetOutliningSource( ITextSnapshot snapshot)
	{
		if( snapshot.Document is ICodeDocument doc &&doc.ParseData is XmlOutliningSource outliningSource)
		{
			outliningSource.TranslateTo( snapshot);
			return outliningSource;
		}
		return null!;
	}

	public AutomaticOutliningUpdateTrigger UpdateTrigger => AutomaticOutliningUpdateTrigger.OnParse;
}

class XmlOutliningSource : RangeOutliningSourceBase, IParseData
#pragma warning restore CA1001
{
	record ElementInfo( int StartOffset, string Name);

	static XmlOutliningSource()
	{
	}

	public XmlOutliningSource( ITextSnapshot snapshot) : base( snapshot)
	{
		// Documents above the limit get no outlining nodes at all.
		if( snapshot.Length > PerfLimits.OutliningMaxLengthForXmlJson)
			return;

		var stack = new Stack<ElementInfo>();

		var reader = snapshot.GetReader( 0);
		while( !reader.IsAtSnapshotEnd)
		{
			var token = reader.ReadToken();
			if( token is null)
				break;

			switch( token.Key)
			{
				case "StartTagName":
					stack.Push( new ElementInfo( token.StartOffset, snapshot.GetSubstring( token.TextRange)));
					break;
				case "StartTagEndDelimiter":

					// A delimiter that begins with '/' closes a self-closing tag, so its name is
					// discarded.
					if( snapshot.GetSubstring( token.TextRange).Trim().StartsWith( '/')) // Case:  <Foo/>
					{
						if( stack.Count > 0)
							stack.Pop();
					}
					break;
				case "EndTagText":
					var name = snapshot.GetSubstring( token.TextRange).Trim();
					var distance = 1;
					// Stack enumeration starts at the top, and distance counts the entries down to
					// the matching name. For example, with the stack [b, a] from the top and the
					// end tag "</a>", distance is 2 and both entries are popped. A name with no
					// match pops nothing.
					foreach( var tag in stack)
					{
						if( tag.Name.Trim() == name)
						{
							for( var j = 0; j < distance; j++)
								stack.Pop();

							//When markup is minified we don't support further outlining
							if( snapshot.OffsetToPosition( tag.StartOffset).Line < snapshot.OffsetToPosition( token.EndOffset).Line - 1)
								AddNode( new TextRange( tag.StartOffset, token.EndOffset), new OutliningNodeDefinition( "Element"){ DefaultCollapsedContent = tag.Name, IsImplementation = true});

							break;
						}

						distance++;
					}
					break;
			}
		}
	}
}
