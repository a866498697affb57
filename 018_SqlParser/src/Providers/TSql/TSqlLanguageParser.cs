/*
 * The T-SQL parser behind SqlParserFactory: the generated T-SQL lexer and parser build the tree,
 * TSqlContextVisitor reads the cursor context from it. Identifiers are escaped with brackets.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using LINQPad.SqlParser.Generated;
using SqlParser.Core;

namespace SqlParser.Providers.TSql;

internal sealed class TSqlLanguageParser : SqlLanguageParserBase
{
    public override DatabaseProvider Provider => DatabaseProvider.TSql;

    protected override IReservedKeywords ReservedKeywords => TSqlReservedKeywords.Instance;

    protected override (char Open, char Close) IdentifierQuotes => ('[', ']');

    // T-SQL names may also hold @, # and $ after the first character.
    protected override bool IsExtraIdentifierChar(char c) => c is '@' or '#' or '$';

    protected override IParseTree? ParseTree(ICharStream input, ErrorCollector errors)
    {
        var lexer = new TSqlLexer(input);
        var parser = new TSqlParser(new CommonTokenStream(lexer));
        return Run(lexer, parser, p => p.tsql_file(), errors);
    }

    protected override ParserContext BuildContext(string sql, int position, IParseTree? tree)
        => new TSqlContextVisitor(position, sql).Visit(tree);
}
