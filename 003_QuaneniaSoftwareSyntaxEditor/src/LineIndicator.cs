using System.Text;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a line infrastructure indicator.
	/// </summary>
	public abstract class LineIndicator : Indicator {
		private int displayPriority;

		/// <summary>
		/// -1 means unbound; only the owning collection changes it through SetDocumentLineIndex.
		/// </summary>
		private int documentLineIndex = -1;

		/// <summary>
		/// Initializes a new instance of the LineIndicator class.
		/// </summary>
		/// <param name="name">The unique name for the instance of the indicator.  This name can be used to reference a specific indicator later without
		///   requiring a direct reference to the object instance.</param>
		/// <param name="displayPriority">The display priority of the indicator.</param>
		public LineIndicator(string name, int displayPriority) : base(name) {
			this.displayPriority = displayPriority;
		}

		/// <summary>
		/// Changing this without resorting the owning collection breaks its sorted order and binary
		/// searches.
		/// </summary>
		internal void SetDocumentLineIndex(int value) {
			this.documentLineIndex = value;
		}

		/// <summary>
		/// Gets the display priority of the indicator.
		/// </summary>
		public override int DisplayPriority {
			get { return(this.displayPriority); }
		}

		/// <summary>
		/// Gets the document line for which this indicator is associated.
		/// </summary>
		public int DocumentLineIndex {
			get { return this.documentLineIndex; }
		}

		/// <summary>
		/// Gets whether the indicator has a font change that should be applied.
		/// </summary>
		public override bool HasFontChange {
			get { return false; }
		}

		/// <summary>
		/// Gets whether the indicator has a glyph that can be painted.
		/// </summary>
		public override bool HasGlyph {
			get { return true; }
		}

		/// <summary>
		/// Gets whether the indicator is currently bound to a location in the document.
		/// </summary>
		public override bool IsBound {
			// The collection sets -1 on removal, so a removed indicator can be added again.
			get { return (this.documentLineIndex != -1); }
		}

		/// <summary>
    /// Returns a <see cref="string"/> that represents the current object.
    /// </summary>
    /// <returns>A <see cref="string"/> that represents the current object.</returns>
		public override string ToString() {
      StringBuilder			result = new StringBuilder();
 
      result.Append("LineIndicator{");
      result.AppendFormat("Name='{0}', DocumentLineIndex={1}", this.Name, this.DocumentLineIndex);
      result.Append("}");

      return(result.ToString());
		}

	}
}
