/*
 * The MySQL parser behind SqlParserFactory. There is no MySQL grammar, so Parse only reports
 * whether the text ends unfinished (open string or parenthesis), and the cursor context comes from
 * the text analyzer (SQLite's, which reads backtick-quoted names as MySQL writes them). Identifiers
 * are escaped with backticks.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using SqlParser.Core;
using SqlParser.Providers.SQLite;

namespace SqlParser.Providers.MySQL;

internal sealed class MySQLLanguageParser : SqlLanguageParserBase
{
    public override DatabaseProvider Provider => DatabaseProvider.MySQL;

    protected override IReservedKeywords ReservedKeywords => MySQLReservedKeywords.Instance;

    protected override (char Open, char Close) IdentifierQuotes => ('`', '`');

    public override ParseResult Parse(string sql) => new()
    {
        SqlText = sql ?? string.Empty,
        IsSuccess = true,
        IsIncomplete = TextContextBuilder.LooksIncomplete(sql ?? string.Empty)
    };

    protected override IParseTree? ParseTree(ICharStream input, ErrorCollector errors) => null;

    protected override ParserContext BuildContext(string sql, int position, IParseTree? tree)
        => TextContextBuilder.Build(sql, position, '`',
            SQLiteTextAnalyzer.Instance.DetectStatementType,
            SQLiteTextAnalyzer.Instance.DetectClause,
            SQLiteTextAnalyzer.Instance.DetectTableQualifier);
}
