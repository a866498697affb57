using System.Drawing;
using System.Drawing.Drawing2D;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a grammar error infrastructure indicator.
	/// </summary>
	public class GrammarErrorSpanIndicator : WaveLineSpanIndicator {
		/// <summary>
		/// Initializes a new instance of the GrammarErrorSpanIndicator class.
		/// </summary>
		public GrammarErrorSpanIndicator() : base(GrammarErrorSpanIndicator.DefaultName, Color.Green) {}
		
		/// <summary>
    /// Gets the default name.
    /// </summary>
    public static string DefaultName {
      // Used as the default name, so all grammar error indicators built with the parameterless
      // constructor share it and name-based Clear removes them together.
      get { return "Grammar error"; }
    }
	}
}
