using System;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents the event arguments for an automatic replacement event.
	/// </summary>
	public class AutoReplaceEventArgs : EventArgs {
		private AutoReplaceEntry autoReplaceEntry;
		private bool cancelKeyPress;
		private char keyChar;
		private int length;
		private int offset;

		/// <summary>
		/// Initializes a new instance of the <see cref="AutoReplaceEventArgs"/> class.
		/// </summary>
		/// <param name="autoReplaceEntry">The text being replaced.</param>
		/// <param name="offset">The offset where the replacement begins.</param>
		/// <param name="length">The length of the text being replaced.</param>
		/// <param name="keyChar">The key character being entered into the document.</param>
		public AutoReplaceEventArgs(AutoReplaceEntry autoReplaceEntry, int offset, int length, char keyChar) : base() {
			// Offset and Length describe the document range holding the matched word, which ends
			// at the offset where the check began.
			this.autoReplaceEntry = autoReplaceEntry;
			this.offset = offset;
			this.length = length;
			this.keyChar = keyChar;
		}

		/// <summary>
		/// Returns or sets the text to be replaced.
		/// </summary>
		/// <value>The text is replaced.</value>
		public AutoReplaceEntry AutoReplaceEntry {
			get { return this.autoReplaceEntry; }
			set { 
				// Handlers may swap the entry but never set it to null; the constructor performs
				// no such check.
				if (value == null) throw new ArgumentNullException();
				this.autoReplaceEntry = value;
			}
		}

		/// <summary>
		/// Gets or sets whether the keypress being used to initiate the replacement should be cancelled.
		/// </summary>
		/// <value>If <see langword="true"/>, the keypress being used to initiate the replacement will be discarded.</value>
		public bool CancelKeyPress {
			get { return this.cancelKeyPress; }
			set {
				this.cancelKeyPress = value;
			}
		}

		/// <summary>
		/// Returns the key character being entered into the document.
		/// </summary>
		public char KeyChar {
			get { 
				return this.keyChar; 
			}
		}

		/// <summary>
		/// Returns the length of the text being replaced.
		/// </summary>
		public int Length {
			get { 
				return this.length; 
			}
		}

		/// <summary>
		/// Returns the offset where the replacement begins.
		/// </summary>
		public int Offset {
			get { 
				return this.offset; 
			}
		}

		/// <summary>
		/// Returns a <see cref="String"/> that represents the current <see cref="AutoReplaceEventArgs"/>.
		/// </summary>
		/// <returns>
		/// A <see cref="String"/> that represents the current <see cref="AutoReplaceEventArgs"/>.
		/// </returns>
		public override string ToString() {
			// Only the entry is written out; offset, length and key character are left out.
			return "AutoReplaceEventArgs{" + String.Format("AutoReplaceEntry={0}", this.autoReplaceEntry) + "}";
		}

	}
}
