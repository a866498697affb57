using LINQPad.ExecutionModel;

namespace LINQPad.RemoteGrid;

/// <summary>The <see cref="IGridServer"/> of the other side of a channel, as its proxy's Eval/Run see it: each call goes through the proxy.</summary>
class RemoteGridServer (Proxy<IGridServer> proxy) : IGridServer
{
	public void SetClient (Proxy<IGridClient> client) => proxy.Call (nameof (SetClient), client);
	public bool StartEditSession () => (bool)proxy.Call (nameof (StartEditSession));
	public void RemoveRemote () => proxy.Call (nameof (RemoveRemote));
	public void Sort (int fieldIndex) => proxy.Call (nameof (Sort), fieldIndex);
	public string DeleteRows (int[] itemIndexes) => (string)proxy.Call (nameof (DeleteRows), itemIndexes);
	public int GetItemCount () => (int)proxy.Call (nameof (GetItemCount));
	public byte[] GetRecord (int itemIndex) => (byte[])proxy.Call (nameof (GetRecord), itemIndex);
	public string SaveChanges (byte[] itemData, int itemIndex, bool isNew) => (string)proxy.Call (nameof (SaveChanges), itemData, itemIndex, isNew);
	public string GetText (UIGridSelection selection) => (string)proxy.Call (nameof (GetText), selection);
	public string GetHtml (UIGridSelection selection) => (string)proxy.Call (nameof (GetHtml), selection);
	public bool ToSpreadsheet (string filePath, UIGridSelection selection, bool plain) => (bool)proxy.Call (nameof (ToSpreadsheet), filePath, selection, plain);
	public bool ToCsv (string filePath, UIGridSelection selection, bool cultureRobust) => (bool)proxy.Call (nameof (ToCsv), filePath, selection, cultureRobust);
	public bool ToHtml (string filePath, UIGridSelection selection) => (bool)proxy.Call (nameof (ToHtml), filePath, selection);
	public void CancelBackgroundTasks () => proxy.Call (nameof (CancelBackgroundTasks));
	public string HandleLinkClick (int fieldIndex, int itemIndex) => (string)proxy.Call (nameof (HandleLinkClick), fieldIndex, itemIndex);
	public int? Search (int fieldIndex, string text) => (int?)proxy.Call (nameof (Search), fieldIndex, text);
}

/// <summary>The <see cref="IGridClient"/> of the other side of a channel (see <see cref="RemoteGridServer"/>).</summary>
class RemoteGridClient (Proxy<IGridClient> proxy) : IGridClient
{
	public void ItemUpdated (int itemIndex) => proxy.Call (nameof (ItemUpdated), itemIndex);
}
