/*
 * Packs a drag-and-drop record (an id string, a start and end edit position, and a text offset
 * range) into a byte array and rebuilds it from one. Serialize writes the fields in a fixed order
 * with a BinaryWriter, and Deserialize must read them back in exactly that order.
 */
namespace QuaneniaSoftware.SyntaxEditor
{
	[System.Serializable]
	internal class DragDropAction
	{
		private EditPositionRange editPositionRange;
		private TextRange textRange;
		private string guid;

		internal DragDropAction(string guid, EditPositionRange editPositionRange, TextRange textRange)
		{
			this.guid = guid;
			this.editPositionRange = editPositionRange;
			this.textRange = textRange;
		}

		internal EditPositionRange EditPositionRange => editPositionRange;

		internal string Guid => guid;

		internal TextRange TextRange => textRange;

		public byte[] Serialize()
		{
			using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
			{
				using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream))
				{

					writer.Write(this.guid);
					writer.Write(this.editPositionRange.StartPosition.Line);
					writer.Write(this.editPositionRange.StartPosition.Character);
					writer.Write(this.editPositionRange.EndPosition.Line);
					writer.Write(this.editPositionRange.EndPosition.Character);
					writer.Write(this.textRange.StartOffset);
					writer.Write(this.textRange.EndOffset);

					// Flush pushes any buffered writes into the stream before ToArray copies its
					// contents.
					writer.Flush();
					return stream.ToArray();
				}
			}
		}

		public static DragDropAction Deserialize(System.Windows.Forms.IDataObject clipboardData)
		{
			// The data is looked up under this class's full type name as the format key, and
			// anything that is not a byte array gives null.
			byte[] data = clipboardData.GetData(typeof(DragDropAction).FullName) as byte[];
			if (data != null)
				return Deserialize(data);
			return null;
		}

		public static DragDropAction Deserialize(byte[] data)
		{
			try
			{
				using (System.IO.MemoryStream stream = new System.IO.MemoryStream(data))
				{
					using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream))
					{
						string guid = reader.ReadString();
						// C# evaluates arguments left to right, so the six integer reads consume
						// values in the order Serialize wrote them.
						return new DragDropAction(guid, new EditPositionRange(new EditPosition(reader.ReadInt32(), reader.ReadInt32()), new EditPosition(reader.ReadInt32(), reader.ReadInt32())), new TextRange(reader.ReadInt32(), reader.ReadInt32()));
					}
				}
			}
			catch
			{
				// Any read failure, such as truncated data, gives null rather than an exception.
				return null;
			}
		}
	}
}
