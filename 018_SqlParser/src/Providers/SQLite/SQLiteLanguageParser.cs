/*
 * The SQLite parser behind SqlParserFactory: the generated SQLite lexer and parser build the tree,
 * SQLiteContextVisitor reads the cursor context from it. Identifiers are escaped with double quotes.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using LINQPad.SqlParser.Generated;
using SqlParser.Core;

namespace SqlParser.Providers.SQLite;

internal sealed class SQLiteLanguageParser : SqlLanguageParserBase
{
    public override DatabaseProvider Provider => DatabaseProvider.SQLite;

    protected override IReservedKeywords ReservedKeywords => SQLiteReservedKeywords.Instance;

    protected override (char Open, char Close) IdentifierQuotes => ('"', '"');

    protected override IParseTree? ParseTree(ICharStream input, ErrorCollector errors)
    {
        var lexer = new SQLiteLexer(input);
        var parser = new global::LINQPad.SqlParser.Generated.SQLiteParser(new CommonTokenStream(lexer));
        return Run(lexer, parser, p => p.parse(), errors);
    }

    protected override ParserContext BuildContext(string sql, int position, IParseTree? tree)
        => new SQLiteContextVisitor(position, sql).Visit(tree);
}
