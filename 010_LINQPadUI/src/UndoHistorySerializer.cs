/*
 * Saves and restores an undo history as bytes: a header of a marker, version 1, two integers and a
 * string, followed by the history's own serialized data.
 */
using QuaneniaSoftware.Text.Undo;

namespace LINQPad.UI;

internal class UndoHistorySerializer
{
	static bool _serialError;

	const uint
		MagicHeader = 0xCCED7EFF; // CClEd?eF most unlikely that we'll ever get such a string in Win32 serial data
						
	public static MemoryStream Serialize(IUndoHistory undoHistory)
	{
		var ms = new MemoryStream();
		var wtr = new BinaryWriter(ms);

		try
		{
			wtr.Write(MagicHeader);
			wtr.Write(1);
			wtr.Write(0);
			wtr.Write(0);
			wtr.Write("");

			undoHistory.Serialize(wtr, new SyntaxEditorSerialHelper());
			wtr.Flush();
			ms.Position = 0;
			
			return ms;
		}
		catch (Exception ex)
		{
			// Only the first failure is logged, and outside a development machine the caller gets
			// null and must handle it.
			if (!_serialError)
				Log.Write(ex);
			
			_serialError = true;

			if (LogCore.DevMachine) 
				throw;

			return null;
		}
	}

	public static bool Deserialize(IUndoHistory undoHistory, byte[] undoData)
	{
		var rdr = new BinaryReader(new MemoryStream(undoData));

		try
		{
			if (rdr.ReadUInt32() != MagicHeader) return false;
				
			var version = rdr.ReadInt32();
			if (version != 1) return false;
				
			// These header fields must be read in order and with matching types so the reader
			// reaches the history data.
			var wndFirstVisibleCharPosition = rdr.ReadInt32();
			var wndScrollPositionX = rdr.ReadInt32();
			var wndScrollPositionY = rdr.ReadString();

			undoHistory.Deserialize(rdr, new SyntaxEditorSerialHelper());
			return true;
		}
		catch (Exception ex)
		{
			Log.Write(ex);
			if (LogCore.DevMachine) throw;
			return false;
		}
	}
}
