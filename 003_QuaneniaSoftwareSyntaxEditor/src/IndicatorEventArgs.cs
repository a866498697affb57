using System;
using System.Text;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents event data from events that occur related to indicators.
	/// </summary>
	public class IndicatorEventArgs : EventArgs {
		private Indicator indicator;
		
		/// <summary>
		/// Initializes a new instance of the IndicatorEventArgs class.
		/// </summary>
		/// <param name="indicator">The indicator instance associated with the event.</param>
		public IndicatorEventArgs(Indicator indicator) {
			this.indicator = indicator;
		}
		
		/// <summary>
		/// Gets the indicator instance associated with the event.
		/// </summary>
		public Indicator Indicator {
			get { return (this.indicator); }
		}

		/// <summary>
    /// Returns a <see cref="string"/> that represents the current object.
    /// </summary>
    /// <returns>A <see cref="string"/> that represents the current object.</returns>
		public override string ToString() {
      StringBuilder			result = new StringBuilder();
 
      result.Append("IndicatorEventArgs{");
      // The indicator is formatted with its own ToString override.
      result.AppendFormat("Indicator={0}", this.indicator);
      result.Append("}");

      return(result.ToString());
		}

	}
}
