namespace LINQPad.RemoteGrid;

/// <summary>The shape of a dumped table: its fields, whether it is one object (a detail grid) and whether it can be edited.</summary>
public class GridMetadata
{
	public DataField[] Fields { get; set; } = [];
	/// <summary>One object, shown with its fields as rows.</summary>
	public bool IsDetail { get; set; }
	/// <summary>The name of a detail grid's object type.</summary>
	public string DetailTypeName { get; set; }
	public bool AllowEditing { get; set; }
	public int InitialItemCount { get; set; }
	public int? FirstWritableColumnIndex => Fields.FirstOrDefault (f => !f.IsReadOnly)?.Index;
}
