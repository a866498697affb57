/*
 * A named, renamable group of repository nodes that displays as its name; SortRepoNodes reorders
 * the same collection instance in place, by driver order then repository order.
 */
using System.Collections.ObjectModel;
using LINQPad.UI.SchemaTreeInternal;

namespace LINQPad.UI.Dialogs;

record ConnectionGroupUI(string Name, ObservableCollection<RepositoryNode> RepoNodes, bool AreItemsMutable, bool AllowDelete)
{
	public string Name { get; set; } = Name;

	public override string ToString() => Name;
		
	public void SortRepoNodes()
	{
		var list = RepoNodes.ToList();
		RepoNodes.Clear();
		RepoNodes.AddRange(list.OrderBy(r => r.Repository.DriverLoader.SortOrder).ThenBy(r => r.Repository.SortOrder));
	}
}
