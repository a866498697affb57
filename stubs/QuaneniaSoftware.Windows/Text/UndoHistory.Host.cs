// Stands in for the saving and loading of the suite's undo history (QuaneniaSoftware.Text.Undo, APS.Text.Wpf): the
// undo and redo steps of a document, written to a binary stream and read back into a document with the same text,
// so that the steps can be undone and redone there. The host's helper names the host's own kinds of change and
// writes and reads the custom data of the steps (what it cannot write is read back as none). And the events that
// tell the host a step was undone or redone, with the step's custom data.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using QuaneniaSoftware.Text.Implementation;

namespace QuaneniaSoftware.Text.Undo
{
	/// <summary>The host's part in saving and loading an undo history.</summary>
	public interface IUndoHistorySerialHelper
	{
		/// <summary>The host's change type with the key, or null when it is not one of the host's.</summary>
		ITextChangeType GetTextChangeType (string key);
		void WriteCustomData (BinaryWriter writer, object customData);
		object ReadCustomData (BinaryReader reader);
	}

	public class UndoHistoryStepEventArgs (ITextChange step) : EventArgs
	{
		/// <summary>The step (the change as it was first applied, with its custom data).</summary>
		public ITextChange Step => step;
	}

	public partial interface IUndoHistory
	{
		/// <summary>Raised after a step was undone.</summary>
		event EventHandler<UndoHistoryStepEventArgs> StepUndone;
		/// <summary>Raised after a step was redone.</summary>
		event EventHandler<UndoHistoryStepEventArgs> StepRedone;

		/// <summary>Writes the undo and redo steps.</summary>
		void Serialize (BinaryWriter writer, IUndoHistorySerialHelper helper);
		/// <summary>Replaces the undo and redo steps with those read; the document must hold the text it held when they were written.</summary>
		void Deserialize (BinaryReader reader, IUndoHistorySerialHelper helper);
	}

	sealed partial class UndoHistory
	{
		const int FormatVersion = 1;

		public event EventHandler<UndoHistoryStepEventArgs> StepUndone, StepRedone;

		void OnStepApplied (TextChange step, bool undone) => (undone ? StepUndone : StepRedone)?.Invoke (this, new UndoHistoryStepEventArgs (step));

		public void Serialize (BinaryWriter writer, IUndoHistorySerialHelper helper)
		{
			writer.Write (FormatVersion);
			writer.Write (_document.CurrentSnapshot.Text);
			foreach (var stack in new[] { _undo, _redo })
			{
				writer.Write (stack.Count);
				foreach (var step in stack)
				{
					writer.Write (step.Type.Key);
					writer.Write (step.Options?.CanMergeIntoPreviousChange ?? true);
					helper.WriteCustomData (writer, step.CustomData);
					writer.Write (step.Operations.Count);
					foreach (var op in step.Operations)
					{
						writer.Write (op.Offset);
						writer.Write (op.DeletedText);
						writer.Write (op.InsertedText);
					}
				}
			}
		}

		public void Deserialize (BinaryReader reader, IUndoHistorySerialHelper helper)
		{
			if (reader.ReadInt32 () != FormatVersion) throw new InvalidDataException ("Unknown undo history format.");
			if (reader.ReadString () != _document.CurrentSnapshot.Text) throw new InvalidDataException ("The undo history was saved for another text.");
			var stacks = new[] { new UndoStack (), new UndoStack () };
			foreach (var stack in stacks)
				for (int i = reader.ReadInt32 (); i > 0; i--)
				{
					var type = ReadType (reader.ReadString (), helper);
					var options = new TextChangeOptions { CanMergeIntoPreviousChange = reader.ReadBoolean (), CustomData = helper.ReadCustomData (reader) };
					var ops = Enumerable.Range (0, reader.ReadInt32 ())
						.Select (_ => new TextChangeOperation (reader.ReadInt32 (), reader.ReadString (), reader.ReadString ()))
						.ToArray ();
					stack.Add (new TextChange (type, options, ops));
				}
			Clear ();
			_undo.AddRange (stacks[0]);
			_redo.AddRange (stacks[1]);
		}

		static ITextChangeType ReadType (string key, IUndoHistorySerialHelper helper)
			=> helper.GetTextChangeType (key)
			   ?? typeof (TextChangeTypes).GetFields (BindingFlags.Public | BindingFlags.Static).Select (f => (ITextChangeType)f.GetValue (null)).FirstOrDefault (t => t.Key == key)
			   ?? new TextChangeType (key);
	}
}
