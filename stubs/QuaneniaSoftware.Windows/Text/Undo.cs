// Stands in for the undo history of the suite's documents (QuaneniaSoftware.Text.Undo, APS.Text.Wpf). Each applied
// change becomes an undo step (a typed insertion that continues the previous typed one joins it, unless its options
// forbid merging); undoing applies the inverse of the step's operations as a new change, redoing applies them again.
// A step whose custom data is an ICustomUndoBatch is undone (or redone) by Undo() together with the steps next to it
// that carry the same batch key.
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneniaSoftware.Text.Undo
{
	/// <summary>Custom data of a change that groups it with the other changes of the same batch for Undo()/Redo().</summary>
	public interface ICustomUndoBatch
	{
		object BatchKey { get; }
	}

	/// <summary>Undo or redo steps, the newest first.</summary>
	public interface IUndoStack
	{
		int Count { get; }
		/// <summary>The step at the index (0 = the one that Undo or Redo takes next).</summary>
		ITextChange GetTextChange (int index);
	}

	public partial interface IUndoHistory
	{
		IUndoStack UndoStack { get; }
		IUndoStack RedoStack { get; }
		bool CanUndo { get; }
		bool CanRedo { get; }
		/// <summary>Undoes the newest step and the steps of the same batch.</summary>
		bool Undo ();
		/// <summary>Undoes that many steps.</summary>
		bool Undo (int count);
		bool Redo ();
		void Clear ();
	}

	sealed class UndoStack : List<TextChange>, IUndoStack
	{
		public ITextChange GetTextChange (int index) => this[Count - 1 - index];
		public TextChange Top => Count == 0 ? null : this[Count - 1];
		public TextChange Pop ()
		{
			var step = Top;
			RemoveAt (Count - 1);
			return step;
		}
	}

	sealed partial class UndoHistory : IUndoHistory
	{
		readonly CodeDocument _document;
		readonly UndoStack _undo = new (), _redo = new ();

		public UndoHistory (CodeDocument document) => _document = document;

		public IUndoStack UndoStack => _undo;
		public IUndoStack RedoStack => _redo;
		public bool CanUndo => _undo.Count > 0;
		public bool CanRedo => _redo.Count > 0;

		public void Clear ()
		{
			_undo.Clear ();
			_redo.Clear ();
		}

		/// <summary>Records a change that the document applied (not an undo or redo).</summary>
		internal void Record (TextChange change)
		{
			_redo.Clear ();
			if (_undo.Top is { } top && CanMerge (top, change))
				_undo[_undo.Count - 1] = new TextChange (top.Type, top.Options, top.Operations.Concat (change.Operations).ToArray ());
			else
				_undo.Add (change);
		}

		static bool CanMerge (TextChange top, TextChange change)
		{
			if (change.Options?.CanMergeIntoPreviousChange == false || top.Type != TextChangeTypes.Typing || change.Type != TextChangeTypes.Typing) return false;
			if (change.Operations.Count != 1 || top.Operations.Count == 0) return false;
			var (last, next) = (top.Operations[^1], change.Operations[0]);
			// Typing on at the end of what was typed before.
			return last.DeletedText.Length == 0 && next.DeletedText.Length == 0 && next.Offset == last.Offset + last.InsertedText.Length;
		}

		public bool Undo () => Move (_undo, _redo, 1, true);
		public bool Undo (int count) => Move (_undo, _redo, count, false);
		public bool Redo () => Move (_redo, _undo, 1, true);

		bool Move (UndoStack from, UndoStack to, int count, bool wholeBatch)
		{
			if (from.Count == 0 || count <= 0) return false;
			var batch = (from.Top.CustomData as ICustomUndoBatch)?.BatchKey;
			for (int i = 0; i < count || wholeBatch && batch != null && Equals ((from.Top?.CustomData as ICustomUndoBatch)?.BatchKey, batch); i++)
			{
				if (from.Count == 0) break;
				var step = from.Pop ();
				var ops = from == _undo ? step.Operations.Reverse ().Select (op => op.Inverse).ToArray () : step.Operations;
				_document.Apply (new TextChange (step.Type, step.Options, ops), record: false);
				to.Add (step);
				OnStepApplied (step, from == _undo);
			}
			return true;
		}
	}
}
