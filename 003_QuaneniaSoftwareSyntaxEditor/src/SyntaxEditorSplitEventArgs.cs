using System;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Provides data for the event fired when a document is split.
	/// </summary>
	public class SyntaxEditorSplitEventArgs : EventArgs
	{
		/// <summary>
		/// The orientation is fixed when the object is created and cannot change afterward.
		/// </summary>
		private System.Windows.Forms.Orientation splitOrientation; // The split orientation

		/// <summary>
		/// Initializes a new instance of the <see cref="SyntaxEditorSplitEventArgs"/> class.
		/// </summary>
		/// <param name="splitOrientation">The split orientation.</param>
		public SyntaxEditorSplitEventArgs(System.Windows.Forms.Orientation splitOrientation) : base()
		{
			this.splitOrientation = splitOrientation;
		} // SyntaxEditorSplitEventArgs
		
		/// <summary>
		/// Gets the orientation of the split.
		/// </summary>
		/// <value>An instance of the <see cref="System.Windows.Forms.Orientation"/> enumeration.</value>
		public System.Windows.Forms.Orientation SplitOrientation
		{
			get
			{
				return splitOrientation;
			}
		} // SplitOrientation

		/// <summary>
		/// Returns a string that represents the current <see cref="object"/>.
		/// </summary>
		/// <returns>A string that represents the current <see cref="object"/>.</returns>
		public override string ToString()
		{
			// Only the orientation is included, since it is the only data this class holds.
			return "SyntaxEditorSplitEventArgs{" + 
				$"SplitOrientation={splitOrientation}" + 
				"}";
		} // ToString

	} // SyntaxEditorSplitEventArgs
}
