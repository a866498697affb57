// Stands in for the suite's syntax languages (QuaneniaSoftware.Text.ISyntaxLanguage and
// QuaneniaSoftware.Text.Implementation.SyntaxLanguage, APS.Text.Wpf): a language is a key and a set of services
// (lexer, parser, outliner, quick-info providers …) registered by type; and for the serializer that loads a
// language definition (.langdef) into a language.
//
// The .langdef form read here is this stand-in's own, the plainest that describes a lexer:
//   <LanguageDefinition Key="Json" IgnoreCase="false">
//     <Token Key="ObjectStart" Pattern="\{" />   (rules tried in order; Pattern is a .NET regular expression)
//   </LanguageDefinition>
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using QuaneniaSoftware.Text.Implementation;
using QuaneniaSoftware.Text.Lexing;
using QuaneniaSoftware.Text.Lexing.Implementation;

namespace QuaneniaSoftware.Text
{
	public partial interface ISyntaxLanguage
	{
		string Key { get; }
		void RegisterService<T> (T service) where T : class;
		/// <summary>The service registered for the type, or null.</summary>
		T GetService<T> () where T : class;
	}
}

namespace QuaneniaSoftware.Text.Implementation
{
	public partial class SyntaxLanguage : ISyntaxLanguage
	{
		readonly Dictionary<Type, object> _services = new ();

		public SyntaxLanguage (string key) => Key = key;

		public string Key { get; }

		public void RegisterService<T> (T service) where T : class
		{
			lock (_services) _services[typeof (T)] = service;
		}

		public T GetService<T> () where T : class
		{
			lock (_services) return _services.TryGetValue (typeof (T), out var service) ? (T)service : null;
		}

		public override string ToString () => Key;
	}

	/// <summary>Reads language definitions (.langdef) into languages: the lexer of the definition becomes the ILexer service.</summary>
	public class SyntaxLanguageDefinitionSerializer
	{
		public ISyntaxLanguage LoadFromStream (Stream stream)
		{
			var definition = Read (stream);
			var language = new SyntaxLanguage ((string)definition.Attribute ("Key") ?? "");
			Initialize (language, definition);
			return language;
		}

		public void InitializeFromStream (ISyntaxLanguage language, Stream stream) => Initialize (language, Read (stream));

		static XElement Read (Stream stream)
		{
			if (stream == null) throw new ArgumentNullException (nameof (stream), "No language definition stream.");
			var root = XDocument.Load (stream).Root;
			if (root?.Name.LocalName != "LanguageDefinition") throw new InvalidDataException ("A language definition has the root element LanguageDefinition.");
			return root;
		}

		static void Initialize (ISyntaxLanguage language, XElement definition)
		{
			var ignoreCase = (bool?)definition.Attribute ("IgnoreCase") ?? false;
			var lexer = new RegexLexer ();
			foreach (var token in definition.Elements ("Token"))
				lexer.AddRule ((string)token.Attribute ("Key") ?? throw new InvalidDataException ("A Token has no Key."),
					(string)token.Attribute ("Pattern") ?? throw new InvalidDataException ("A Token has no Pattern."),
					(bool?)token.Attribute ("IgnoreCase") ?? ignoreCase);
			language.RegisterService<ILexer> (lexer);
		}
	}
}
