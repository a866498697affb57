/*
 * Loads syntax-language definitions from .langdef resources embedded in the assembly that contains
 * LanguageLoader. It can either create a new language from a resource or load the definition into
 * a language that already exists.
 */
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Implementation;
using LINQPad.Lexing;

namespace LINQPad.UI.Lexing;

internal class LanguageLoaderUI
{
	public static ISyntaxLanguage GetLanguage(string name)
	{
		// "None" gives a bare language and skips the resource lookup.
		if (name == "None")
			return new SyntaxLanguage(name);

		using var stream = GetLanguageStream(name);

		return new SyntaxLanguageDefinitionSerializer().LoadFromStream(stream);
	}

	public static void InitializeLanguage(ISyntaxLanguage language, string name)
	{
		var classifier = new SyntaxLanguageDefinitionSerializer();
		using var stream = GetLanguageStream(name);

		classifier.InitializeFromStream(language, stream);
	}

	/// <summary>
	/// For example, "Json" maps to "LINQPad.Lexing.LanguageDefinitions.Json.langdef".
	/// </summary>
	static Stream? GetLanguageStream(string name)
		=> typeof(LanguageLoader).Assembly.GetManifestResourceStream(
			"LINQPad.Lexing.LanguageDefinitions." + name + ".langdef");
}
