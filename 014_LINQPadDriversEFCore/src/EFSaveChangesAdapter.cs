using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

using LINQPad.Extensibility.DataContext;

using LINQPad.Uncapsulator;
using Microsoft.EntityFrameworkCore.Metadata;

namespace LINQPad.Drivers.EFCore
{
	/// <summary>
	/// Provides the SubmitChanges capability to LINQPad user interface:
	/// </summary>
	internal class EFSaveChangesAdapter : SaveChangesAdapter
	{
		// the context how we will perform the persistence
		private readonly DbContext DbContext;
		// the type of Entities that are modelled by the DbSet that is realized by the DataGrid
		private readonly Type ElementType;
		// the data source being edited in the grid
		private readonly object DataSource;

		public EFSaveChangesAdapter(DbContext dc, Type elementType, object dataSource)
		{
			DbContext = dc;
			ElementType = elementType;
			DataSource = dataSource;
		}

		public override bool StartEditSession(object owningControl)
		{
			// Without a window to own the confirmation dialog, the edit session is refused.
			if (!(owningControl is IWin32Window handle))
				return false;

			// Get pending changes:
			string summary = GetChangeSummary();

			// Are there pending changes?
			if (summary != "")
			{
				if (MessageBox.Show(handle, $"Your data context has the following unsubmitted changes:\r\n\r\n{summary}\r\n\r\nThese will be automatically submitted with any edits you make to the grid.\r\n\r\nProceed?", "LINQPad DataGrid", MessageBoxButtons.YesNo) == DialogResult.No)
					return false;
			}
			return true;
		}
		
		string GetChangeSummary()
		{
			IEnumerable<EntityEntry> entries = DbContext.ChangeTracker.Entries();

			var objects = new[]
			{
				GetChangeSummary(entries.Where(c => c.State == EntityState.Added).ToArray(), "insert"),
				GetChangeSummary(entries.Where(c => c.State == EntityState.Modified).ToArray(), "update"),
				GetChangeSummary(entries.Where(c => c.State == EntityState.Deleted).ToArray(), "delete"),
			};

			// Kinds with no pending entries give null and are dropped. With no changes at all the
			// result is "", which StartEditSession treats as nothing to confirm.
			return String.Join("\r\n", objects.Where(x => x != null));
		}
		
		/// <summary>
		/// Example: two modified entries of one entity type give "   2 updates (TypeName)". Names
		/// are taken without the entity proxy and listed once each.
		/// </summary>
		static string GetChangeSummary(IList<EntityEntry> objects, string updateKind) =>
			objects.Count == 0 ? null : $"   {objects.Count} {updateKind}{(objects.Count == 1 ? "" : "s")} ({String.Join(", ", objects.Select(o => o.Entity?.GetType().WithoutEntityProxy().Name).Distinct())})";

		/// <summary>
		/// Return the names of properties that can be edited.
		/// </summary>
		public override string[] GetEditableMembers()
		{
			return GetEditableMembersInfo(ElementType).Select(m => (string)m.Uncapsulate(true, true).Name).ToArray();
		}

		/// <summary>
		/// Return the maximum length (if available!) for the editable members (so that the DataGrid can enforce the max
		/// value for those cell values:
		/// </summary>
		public override int?[] GetEditableMemberMaxInputLengths()
		{
			return GetEditableMembersInfo(ElementType)
					.Select(m => new { Prop = m, Value = m.Uncapsulate(true, true) })
					.Select(c => (Type)c.Value.ClrType == typeof(string) ? (int?)c.Value["MaxLength"] : null)
					.ToArray();
		}
		
		// returns those properties of the given entity type that can be edited
		IEnumerable<IProperty> GetEditableMembersInfo(Type elementType)
		{
			var entity = DbContext.FindEntityType(elementType);
			if (entity == null) return new IProperty[0];

			return ((IEnumerable<IProperty>)entity.Uncapsulate(false, false).GetProperties())
					.Select(p => new { p, Uncapsulated = p.Uncapsulate(true, true) })
					.Select(c => new { Prop = c, ValueGenerated = (ValueGenerated)c.Uncapsulated.ValueGenerated })
					.Where(c => c.ValueGenerated != ValueGenerated.OnAddOrUpdate && !(c.ValueGenerated == ValueGenerated.OnAdd && c.Prop.Uncapsulated.PrimaryKey.ToObject() != null))
					.Select(c => c.Prop.p);
		}

		public override void SaveEditedRow(object row)
		{
			DbContext.SaveChanges();
		}

		public override void SaveNewRow(object originalCollection, object row)
		{
			// Any earlier unsaved changes are saved together with the new row in the call below.
			DbContext.Add(row);
			try
			{
				DbContext.SaveChanges();
			}
			catch (Exception exc)
			{
				var liquidObjects = new object[exc.Data.Count];
				exc.Data.CopyTo(liquidObjects, 0);
				// Since LINQPad assumes if the grid throws when saving a row, that the row was not saved, we need to
				// explicitly remove our new row, which might have been the culprit:
				try
				{
					DbContext.Remove(row);
				}
				catch
				{
					// ignored, so that the original exception propagates
				}
				// The original exception is rethrown after the cleanup, so the grid sees the save
				// as failed.
				throw;
			}
		}

		public override void DeleteRows<T>(T[] rows)
		{
			if (rows.Length == 0) return;

			// commit any pending changes first
			if (DbContext.ChangeTracker.HasChanges()) DbContext.SaveChanges();

			DbContext.RemoveRange(rows.OfType<object>());
			try
			{
				DbContext.SaveChanges();
			}
			catch
			{
				// reset the change tracker so that the failed deletions are not submitted again:
				DbContext.ChangeTracker.AcceptAllChanges();
				throw;
			}
		}
	}
	
}
