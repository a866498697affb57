/*
 * The PostgreSQL parser behind SqlParserFactory: the generated PostgreSQL lexer and parser build
 * the tree, PostgreSQLContextVisitor reads the cursor context from it. Identifiers are escaped with
 * double quotes; since unquoted names fold to lower case, a name with capitals needs them too.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using LINQPad.SqlParser.Generated;
using SqlParser.Core;

namespace SqlParser.Providers.PostgreSQL;

internal sealed class PostgreSQLLanguageParser : SqlLanguageParserBase
{
    public override DatabaseProvider Provider => DatabaseProvider.PostgreSQL;

    protected override IReservedKeywords ReservedKeywords => PostgreSQLReservedKeywords.Instance;

    protected override (char Open, char Close) IdentifierQuotes => ('"', '"');

    public override bool RequiresEscaping(string identifier)
        => base.RequiresEscaping(identifier) || (!identifier.StartsWith('"') && identifier.Any(char.IsUpper));

    protected override IParseTree? ParseTree(ICharStream input, ErrorCollector errors)
    {
        var lexer = new PostgreSQLLexer(input);
        var parser = new global::LINQPad.SqlParser.Generated.PostgreSQLParser(new CommonTokenStream(lexer));
        return Run(lexer, parser, p => p.root(), errors);
    }

    protected override ParserContext BuildContext(string sql, int position, IParseTree? tree)
        => new PostgreSQLContextVisitor(position, sql).Visit(tree);
}
