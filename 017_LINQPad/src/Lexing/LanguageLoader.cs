/*
 * The assembly of this class holds the language definitions of the editors (Lexing/LanguageDefinitions/*.langdef,
 * embedded as "LINQPad.Lexing.LanguageDefinitions.<Name>.langdef"); LanguageLoaderUI reads them from here.
 */
namespace LINQPad.Lexing;

static class LanguageLoader
{
}
