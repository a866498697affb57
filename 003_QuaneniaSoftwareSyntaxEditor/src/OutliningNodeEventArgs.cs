using System;


namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Provides data for events that are related to an <see cref="OutliningNode"/>.
	/// </summary>
	public class OutliningNodeEventArgs : EventArgs {

		/// <summary>
		/// The node is stored as passed in and can be null.
		/// </summary>
		private OutliningNode outliningNode;


		/// <summary>
		/// Creates a new OutliningNodeEventArgs instance.
		/// </summary>
		/// <param name="outliningNode">The <see cref="OutliningNode"/> related to the event.</param>
		public OutliningNodeEventArgs(OutliningNode outliningNode) {
			// Initialize
			this.outliningNode = outliningNode;
		}



		/// <summary>
		/// Gets the <see cref="OutliningNode"/> related to the event.
		/// </summary>
		public OutliningNode OutliningNode {
			get { return this.outliningNode; }
		}


		/// <summary>
		/// Returns a <see cref="String"/> representation of the current instance.
		/// </summary>
		public override string ToString() {
			return (
				"OutliningNodeEventArgs{" +
					string.Format("OutliningNode={0}", this.outliningNode) +
				"}");
		}

	}
}
