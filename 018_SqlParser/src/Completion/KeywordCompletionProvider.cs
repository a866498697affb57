/*
 * Suggests SQL keywords at the cursor from one of two sources. If the parser context already lists
 * expected tokens, those become the suggestions as they are. Otherwise the text up to the cursor
 * is given to a grammar-based keyword suggester for the dialect, with the current clause cleared
 * so no clause-based filtering applies. Keyword results never count as schema-enriched.
 */
namespace SqlParser.Completion;

/// <summary>
/// Provides keyword suggestions using state-based completion from generated SqlCompletionHelper.
/// Uses dynamically extracted grammar analysis for accurate context-aware suggestions.
/// </summary>
internal sealed class KeywordCompletionProvider : SyncCompletionProviderBase
{
    private readonly SqlKeywordSuggester _keywordSuggester;
    
    public KeywordCompletionProvider(DatabaseProvider provider) : base(provider)
    {
        // One suggester per provider, built for the dialect at construction and reused across
        // requests.
        _keywordSuggester = new SqlKeywordSuggester(provider);
    }
    
    public override CompletionProviderResult GetCompletions(CompletionContext context)
    {
        if (!context.ShouldSuggestKeywords)
        {
            return CompletionProviderResult.Empty;
        }
        
        var items = new List<CompletionItem>();
        
        // Priority: Use ParserContext.ExpectedTokens first (from generated helper).
        // If empty, fall back to lightweight SqlKeywordSuggester (Antlr4 tokenizer).
        // Both use the same GetTokenDisplayValue normalization now for consistent output.
        if (context.ParserContext.ExpectedTokens.Count > 0)
        {
            // Generated helper tokenization mode - provides more granular statement-level suggestions
            foreach (var keyword in context.ParserContext.ExpectedTokens)
            {
                // Expected tokens are turned into items as given, in their original order, with no
                // extra filtering here.
                items.Add(CompletionItem.ForKeyword(keyword));
            }
        }
        else
        {
            // Antlr4 tokenization mode - use dynamic grammar analysis
            // Compute SQL to cursor for tokenization
            string sqlToCursor = string.IsNullOrEmpty(context.Sql) 
                ? context.Sql 
                : (context.CursorPosition <= context.Sql.Length 
                    ? context.Sql.Substring(0, context.CursorPosition) 
                    : context.Sql);
            
            // Suppress clause-based filtering - show all valid keywords
            var suppressedContext = context.ParserContext with { CurrentClause = null };
            // Only the text before the cursor is tokenized: for Sql "SELECT * FR" and cursor 9
            // this is "SELECT * ". A cursor past the end uses the whole text, and a null or empty
            // Sql is passed through unchanged. The `with` copy clears CurrentClause without
            // changing the context the other providers read.
            var dynamicKeywords = _keywordSuggester.GetKeywordSuggestions(suppressedContext, sqlToCursor, context.CursorPosition);
            
            foreach (var keyword in dynamicKeywords)
            {
                items.Add(CompletionItem.ForKeyword(keyword));
            }
        }
        
        // The flag stays false on both branches because neither one consults the schema lookup.
        return new CompletionProviderResult
        {
            Items = items,
            IsSchemaEnriched = false // Keywords are always static
        };
    }
}
