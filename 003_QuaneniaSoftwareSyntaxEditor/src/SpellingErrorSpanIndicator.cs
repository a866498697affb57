using System.Drawing;


namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents a visual indicator of a spelling error.
	/// </summary>
	public class SpellingErrorSpanIndicator : WaveLineSpanIndicator {

		/// <summary>
		/// Initializes a new instance of the SpellingErrorSpanIndicator class.
		/// </summary>
		public SpellingErrorSpanIndicator() : base(DefaultName, Color.Blue) {}

		/// <summary>
		/// Gets the default name for any instance of <see cref="SpellingErrorSpanIndicator"/>.
		/// </summary>
		public static string DefaultName {
			// A new string is returned on each call; the value matches the default Name passed to
			// the base constructor.
			get { return "Spelling error"; }
		}

	}
}
