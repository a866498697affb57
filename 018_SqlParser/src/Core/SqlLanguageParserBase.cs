/*
 * Common part of the dialect parsers behind SqlParserFactory. Parse runs the dialect's generated
 * lexer and parser over the text and collects every lexer and parser error as a ParseError; an
 * error reported at the end of the input marks the result as incomplete rather than wrong.
 * GetContextAtPosition hands the tree to the dialect's context builder. Escaping follows the
 * dialect's quote characters and reserved words.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;

namespace SqlParser.Core;

internal abstract class SqlLanguageParserBase : ISqlParser
{
    public abstract DatabaseProvider Provider { get; }

    protected abstract IReservedKeywords ReservedKeywords { get; }

    /// <summary>Opening and closing quote of a delimited identifier.</summary>
    protected abstract (char Open, char Close) IdentifierQuotes { get; }

    /// <summary>Builds the generated lexer and parser over the input and returns the root rule.</summary>
    protected abstract IParseTree? ParseTree(ICharStream input, ErrorCollector errors);

    protected abstract ParserContext BuildContext(string sql, int position, IParseTree? tree);

    public virtual ParseResult Parse(string sql)
    {
        sql ??= string.Empty;
        var errors = new ErrorCollector(sql.TrimEnd().Length - 1);
        var tree = ParseTree(CharStreams.fromString(sql), errors);

        return new ParseResult
        {
            SyntaxTree = tree,
            IsSuccess = errors.Errors.Count == 0,
            IsIncomplete = errors.HitEndOfInput,
            Errors = errors.Errors,
            SqlText = sql
        };
    }

    public ParserContext GetContextAtPosition(string sql, int position)
    {
        sql ??= string.Empty;
        position = Math.Max(0, Math.Min(position, sql.Length));
        return BuildContext(sql, position, Parse(sql).SyntaxTree);
    }

    public virtual bool RequiresEscaping(string identifier)
    {
        if (string.IsNullOrEmpty(identifier))
            return true;

        var (open, close) = IdentifierQuotes;
        if (identifier.Length >= 2 && identifier[0] == open && identifier[^1] == close)
            return false;

        if (!(char.IsLetter(identifier[0]) || identifier[0] == '_') ||
            identifier.Any(c => !(char.IsLetterOrDigit(c) || c == '_' || IsExtraIdentifierChar(c))))
            return true;

        return IsReservedKeyword(identifier);
    }

    public string EscapeIdentifier(string identifier)
    {
        var (open, close) = IdentifierQuotes;
        identifier ??= string.Empty;
        if (identifier.Length >= 2 && identifier[0] == open && identifier[^1] == close)
            return identifier;
        return open + identifier.Replace(close.ToString(), new string(close, 2)) + close;
    }

    public string EscapeIfNeeded(string identifier)
        => RequiresEscaping(identifier) ? EscapeIdentifier(identifier) : identifier;

    public bool IsReservedKeyword(string word)
        => !string.IsNullOrEmpty(word) && ReservedKeywords.IsReserved(word);

    /// <summary>Characters besides letters, digits and underscore allowed in a plain identifier.</summary>
    protected virtual bool IsExtraIdentifierChar(char c) => c == '$';

    /// <summary>
    /// Runs the root rule in two stages: first with the fast SLL prediction, which gives up at the
    /// first error; only when it does is the input parsed again with full LL prediction and error
    /// recovery, so errors and the recovered tree come from the exact mode.
    /// </summary>
    protected static IParseTree Run<TParser>(Lexer lexer, TParser parser, Func<TParser, IParseTree> root, ErrorCollector errors)
        where TParser : Parser
    {
        lexer.RemoveErrorListeners();
        parser.RemoveErrorListeners();
        parser.Interpreter.PredictionMode = Antlr4.Runtime.Atn.PredictionMode.SLL;
        parser.ErrorHandler = new BailErrorStrategy();
        try
        {
            return root(parser);
        }
        catch (Antlr4.Runtime.Misc.ParseCanceledException)
        {
        }

        lexer.Reset();
        lexer.AddErrorListener(errors);
        parser.TokenStream = new CommonTokenStream(lexer);
        parser.AddErrorListener(errors);
        parser.Interpreter.PredictionMode = Antlr4.Runtime.Atn.PredictionMode.LL;
        parser.ErrorHandler = new DefaultErrorStrategy();
        return root(parser);
    }

    /// <summary>Collects syntax errors of the lexer and the parser.</summary>
    protected internal sealed class ErrorCollector(int lastSignificantIndex) : IAntlrErrorListener<int>, IAntlrErrorListener<IToken>
    {
        public List<ParseError> Errors { get; } = [];

        public bool HitEndOfInput { get; private set; }

        public void SyntaxError(TextWriter output, IRecognizer recognizer, int offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e)
            => Errors.Add(new ParseError { Message = msg, Line = line, Column = charPositionInLine });

        public void SyntaxError(TextWriter output, IRecognizer recognizer, IToken offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e)
        {
            // An error on the end of input, or on the last token typed, means the text stops early.
            var atEnd = offendingSymbol == null || offendingSymbol.Type == TokenConstants.EOF || offendingSymbol.StopIndex >= lastSignificantIndex;
            HitEndOfInput |= atEnd;
            Errors.Add(new ParseError
            {
                Message = msg,
                Line = line,
                Column = charPositionInLine,
                OffendingSymbol = offendingSymbol?.Type == TokenConstants.EOF ? "<EOF>" : offendingSymbol?.Text,
                Severity = atEnd ? ErrorSeverity.Warning : ErrorSeverity.Error
            });
        }
    }
}
