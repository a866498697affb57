using System.Drawing;


namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a visual indicator of a syntax error.
	/// </summary>
	public class SyntaxErrorSpanIndicator : WaveLineSpanIndicator {

		/// <summary>
		/// Initializes a new instance of the SyntaxErrorSpanIndicator class.
		/// </summary>
		public SyntaxErrorSpanIndicator() : base(DefaultName, Color.Red) {}

		/// <summary>
		/// Gets the default name for any instance of <see cref="SyntaxErrorSpanIndicator"/>.
		/// </summary>
		public static string DefaultName {
			// This name is equal to SpanIndicatorLayer.SyntaxErrorKey, but that value is a layer
			// key, whereas this one is an indicator name.
			get { return "Syntax error"; }
		}

	}
}
