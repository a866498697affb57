namespace LINQPad.Extensibility.DataContext
{
	/// <summary>
	/// Lets the results grid edit rows: a driver's adapter says which members can be edited and saves
	/// edited, new and deleted rows (see DataContextDriver.CreateSaveChangesAdapter).
	/// </summary>
	public abstract class SaveChangesAdapter
	{
		/// <summary>Called before the user starts editing; false refuses the edit session.</summary>
		public virtual bool StartEditSession (object owningControl) => true;

		public abstract string[] GetEditableMembers ();

		/// <summary>Maximum input length per editable member (null = no limit), in the order of GetEditableMembers.</summary>
		public virtual int?[] GetEditableMemberMaxInputLengths () => null;

		public abstract void SaveEditedRow (object row);
		public abstract void SaveNewRow (object originalCollection, object row);
		public abstract void DeleteRows<T> (T[] rows);
	}
}
