/*
 * The Oracle parser behind SqlParserFactory. There is no Oracle grammar, so Parse only reports
 * whether the text ends unfinished (open string or parenthesis), and the cursor context comes from
 * the text analyzer (PostgreSQL's, which reads double-quoted names as Oracle writes them).
 * Identifiers are escaped with double quotes; since unquoted names fold to upper case, a name with
 * lower-case letters needs them too.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using SqlParser.Core;
using SqlParser.Providers.PostgreSQL;

namespace SqlParser.Providers.Oracle;

internal sealed class OracleLanguageParser : SqlLanguageParserBase
{
    public override DatabaseProvider Provider => DatabaseProvider.Oracle;

    protected override IReservedKeywords ReservedKeywords => OracleReservedKeywords.Instance;

    protected override (char Open, char Close) IdentifierQuotes => ('"', '"');

    protected override bool IsExtraIdentifierChar(char c) => c is '$' or '#';

    public override bool RequiresEscaping(string identifier)
        => base.RequiresEscaping(identifier) || (!identifier.StartsWith('"') && identifier.Any(char.IsLower));

    public override ParseResult Parse(string sql) => new()
    {
        SqlText = sql ?? string.Empty,
        IsSuccess = true,
        IsIncomplete = TextContextBuilder.LooksIncomplete(sql ?? string.Empty)
    };

    protected override IParseTree? ParseTree(ICharStream input, ErrorCollector errors) => null;

    protected override ParserContext BuildContext(string sql, int position, IParseTree? tree)
        => TextContextBuilder.Build(sql, position, '"',
            PostgreSQLTextAnalyzer.Instance.DetectStatementType,
            PostgreSQLTextAnalyzer.Instance.DetectClause,
            PostgreSQLTextAnalyzer.Instance.DetectTableQualifier);
}
