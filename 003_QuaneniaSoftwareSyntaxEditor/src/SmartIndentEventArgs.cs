using System;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Provides data for smart indent events.
	/// </summary>
	public class SmartIndentEventArgs : EventArgs {
		
		private Int32 indentAmount;

		/// <summary>
		/// Initializes a new instance of the <see cref="SmartIndentEventArgs"/> class.
		/// </summary>
		public SmartIndentEventArgs() {}

		/// <summary>
		/// Gets or sets the amount to indent text.
		/// </summary>
		/// <value>The amount to indent text.</value>
		public Int32 IndentAmount {
			get { return this.indentAmount; }
			// Negative requests are clamped, so the amount is never below zero; setting -3 stores
			// 0, and a handler can reduce indentation no further than none.
			set { this.indentAmount = Math.Max(0, value); }
		}
	}
}
