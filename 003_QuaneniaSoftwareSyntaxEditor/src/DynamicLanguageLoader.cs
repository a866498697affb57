using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using QuaneniaSoftware.SyntaxEditor.Addons.Dynamic;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Loads the language definitions shipped in the assembly (CSharp, VBDotNet, SQL, XML, JSON) by name, with colors
	/// suited to a light or a dark background.
	/// </summary>
	public static class DynamicLanguageLoader {

		private const string ResourcePrefix = "QuaneniaSoftware.SyntaxEditor.Languages.";

		private static readonly Dictionary<string, DynamicSyntaxLanguage> languages = new Dictionary<string, DynamicSyntaxLanguage>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Gets the names of the shipped language definitions.
		/// </summary>
		public static string[] LanguageNames {
			get {
				List<string> names = new List<string>();
				foreach (string resourceName in typeof(DynamicLanguageLoader).Assembly.GetManifestResourceNames()) {
					if (resourceName.StartsWith(ResourcePrefix, StringComparison.Ordinal) && resourceName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
						names.Add(resourceName.Substring(ResourcePrefix.Length, resourceName.Length - ResourcePrefix.Length - 4));
				}
				return names.ToArray();
			}
		}

		/// <summary>
		/// Returns the language of the name (case is ignored); the same instance is returned for the same name and background.
		/// </summary>
		/// <param name="name">The name of the language definition, such as "CSharp" or "SQL".</param>
		/// <param name="brightness">The brightness (0 to 1) of the background the text is shown on; below 0.5 the colors are lightened.</param>
		public static DynamicSyntaxLanguage GetDynamicLanguage(string name, float brightness) {
			if (name == null)
				throw new ArgumentNullException("name");
			bool dark = (brightness < 0.5f);
			string cacheKey = name + (dark ? "|dark" : "|light");
			lock (languages) {
				DynamicSyntaxLanguage language;
				if (languages.TryGetValue(cacheKey, out language))
					return language;
				language = LoadLanguage(name);
				if (dark)
					AdjustForDarkBackground(language);
				languages.Add(cacheKey, language);
				return language;
			}
		}

		private static DynamicSyntaxLanguage LoadLanguage(string name) {
			System.Reflection.Assembly assembly = typeof(DynamicLanguageLoader).Assembly;
			foreach (string resourceName in assembly.GetManifestResourceNames()) {
				if (String.Equals(resourceName, ResourcePrefix + name + ".xml", StringComparison.OrdinalIgnoreCase)) {
					DynamicSyntaxLanguage language;
					using (Stream stream = assembly.GetManifestResourceStream(resourceName))
						language = DynamicSyntaxLanguage.LoadFromXml(stream, 0);
					// The definitions name their line comment delimiter (used by comment/uncomment) as a property
					SyntaxLanguageProperty lineCommentDelimiter = language.Properties["LineCommentDelimiter"];
					if (lineCommentDelimiter != null)
						language.LineCommentDelimiter = lineCommentDelimiter.Value;
					return language;
				}
			}
			throw new ArgumentException("No language definition named '" + name + "' is shipped; the names are: " + String.Join(", ", LanguageNames) + ".", "name");
		}

		/// <summary>
		/// Lightens dark fore colors so that they read on a dark background.
		/// </summary>
		private static void AdjustForDarkBackground(DynamicSyntaxLanguage language) {
			foreach (HighlightingStyle style in language.HighlightingStyles) {
				if (style.ForeColor.IsEmpty)
					continue;
				Color color = style.ForeColor;
				if (color.GetBrightness() < 0.6f) {
					float amount = 0.6f - color.GetBrightness();
					style.ForeColor = Color.FromArgb(color.A, Lighten(color.R, amount), Lighten(color.G, amount), Lighten(color.B, amount));
				}
			}
		}

		private static int Lighten(int component, float amount) {
			return Math.Min(255, (int)(component + (255 - component) * Math.Min(1f, amount * 1.5f)));
		}

	}

}
