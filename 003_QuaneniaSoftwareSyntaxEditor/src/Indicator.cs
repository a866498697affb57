using System;
using System.Collections;
using System.Drawing;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents the base class for all indicators.  Indicators provide a "memo" like capability in the editor, allowing
	///   visual elements to be positioned in the editor that provide context to the user.
	/// </summary>
	public abstract class Indicator {
		/// <summary>
		/// Names are not checked for uniqueness here; collections look up by name and act on the
		/// first or all matches.
		/// </summary>
		private string name;
		private object tag;

		/// <summary>
		/// Navigation is allowed unless turned off.
		/// </summary>
		private bool canNavigateTo = true;

		internal class IndicatorDisplayPriorityComparer : IComparer {
			public int Compare(object x, object y) {
				// Sorts ascending by DisplayPriority; for span indicators that value comes from
				// their layer.
				return ((Indicator) x).DisplayPriority.CompareTo(((Indicator) y).DisplayPriority);
			}
		}

		/// <summary>
		/// Initializes a new instance of the Indicator class.
		/// </summary>
		/// <param name="name">The unique name for the instance of the indicator.  This name can be used to reference a specific indicator later without
		///   requiring a direct reference to the object instance.</param>
		public Indicator(string name) {
			this.name = name;
		}

		/// <summary>
		/// Gets the display priority of the indicator.
		/// </summary>
		public abstract int DisplayPriority { get; }

		/// <summary>
		/// Draws an indicator's glyph within a specified bounding rectangle using the specified graphics context.
		/// </summary>
		/// <param name="e">A PaintEventArgs instance.</param>
		/// <param name="bounds">The bounding rectangle in which to draw the glyph.</param>
		public abstract void DrawGlyph(System.Windows.Forms.PaintEventArgs e, System.Drawing.Rectangle bounds);

		/// <summary>
		/// Gets whether the indicator has a font change that should be applied.
		/// </summary>
		public abstract bool HasFontChange { get; }

		/// <summary>
		/// Gets whether the indicator has a glyph that can be painted.
		/// </summary>
		public abstract bool HasGlyph { get; }

		/// <summary>
		/// Gets whether the indicator is currently bound to a location in the document.
		/// </summary>
		public abstract bool IsBound { get; }

		/// <summary>
		/// Gets or sets whether the user can navigate to this indicator.
		/// </summary>
		public bool CanNavigateTo {
			get { return this.canNavigateTo; }
			set { this.canNavigateTo = value; }
		}

		/// <summary>
		/// Gets the unique name for the instance of the indicator.  This name can be used to reference a specific indicator later without
		///   requiring a direct reference to the object instance.
		/// </summary>
		public string Name {
			get { return this.name; }
		}

		/// <summary>
		/// Gets or sets the data item that is associated with an indicator.
		/// </summary>
		public object Tag {
			get { return this.tag; }
			set { this.tag = value; }
		}

	}
}
