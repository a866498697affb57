using System;

namespace LINQPad.UI {
	/// <summary>
	/// When paired with a *-sized GridColumns, allows the column to continue sizing to content with a maximum width
	/// </summary>
	struct ColumnWidth {
		public readonly bool SizeToContent;
		public readonly double MaxStarWidth;

		/// <summary>
		/// NaN means no maximum, which is accepted only together with size-to-content.
		/// </summary>
		public ColumnWidth(bool sizeToContent, double maxStarWidth = double.NaN) {
			SizeToContent = sizeToContent;
			MaxStarWidth = maxStarWidth;
			if (!sizeToContent && double.IsNaN(maxStarWidth))
				throw new ArgumentException("Invalid auto-sizing combination", "maxStarWidth");
		}

		/// <summary>
		/// A fixed maximum without size-to-content, so a real number is required.
		/// </summary>
		public ColumnWidth(double maxStarWidth) {
			if (double.IsNaN(maxStarWidth))
				throw new ArgumentException("Invalid auto-sizing combination", "maxStarWidth");
			SizeToContent = false;
			MaxStarWidth = maxStarWidth;
		}

		public static readonly ColumnWidth Auto = new ColumnWidth(true);
	}
}
