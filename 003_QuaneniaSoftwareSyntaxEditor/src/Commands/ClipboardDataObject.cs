using System;
using System.Windows.Forms;
using System.IO;

namespace QuaneniaSoftware.SyntaxEditor.Commands {

	/// <summary>
	/// Represents a special cut-copy data object.
	/// </summary>
	[Serializable()]
	internal class ClipboardDataObject {
		internal bool IsFullLine;
		internal bool IsBlock;

		internal ClipboardDataObject(bool isFullLine, bool isBlock) {
			this.IsFullLine	= isFullLine;
			this.IsBlock	= isBlock;
		}

		/// <summary>
		/// Serializes the data object into a byte array.
		/// </summary>
		/// <returns>An array of bytes holding this data object's serialized data.</returns>
		public byte[] Serialize() {
			using (MemoryStream m = new MemoryStream()) {
				using (BinaryWriter w = new BinaryWriter(m)) {
					// The format is exactly two booleans in the order IsFullLine then IsBlock;
					// Deserialize reads them back in the same order.
					w.Write(this.IsFullLine);
					w.Write(this.IsBlock);
					w.Flush();
					return m.ToArray();
				}
			}
		}

		/// <summary>
		/// Deserializes an IDataObject into a ClipboardDataObject.
		/// </summary>
		/// <param name="clipboardData">The IDataObject to deserialize.</param>
		/// <returns>A ClipboardDataObject instance if successful; otherwise a null reference.</returns>
		public static ClipboardDataObject Deserialize(IDataObject clipboardData) {
			// Any other type stored under this format name yields null instead of an exception.
			byte[] buffer = clipboardData.GetData(typeof(ClipboardDataObject).FullName) as byte[];
			if (buffer != null)
				return Deserialize(buffer);
			return null;
		}

		/// <summary>
		/// Deserializes an array of bytes into a ClipboardDataObject.
		/// </summary>
		/// <param name="data">The array of bytes to deserialize.</param>
		/// <returns>A ClipboardDataObject instance if successful; otherwise a null reference.</returns>
		public static ClipboardDataObject Deserialize(byte[] data) {
			try {
				using (MemoryStream m = new MemoryStream(data)) {
					using (BinaryReader r = new BinaryReader(m)) {
						// Truncated or invalid data throws on read and ends up as null from the
						// catch block, so callers treat bad data as "no marker".
						return new ClipboardDataObject(r.ReadBoolean(), r.ReadBoolean());
					}
				}
			}
			catch {
				return null;
			}
		}
	}
}
