using QuaneniaSoftware.Text;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;

namespace LINQPad.UI;

/// <summary>
/// The editor of a query's text, in its QueryControl.
/// </summary>
internal partial class QueryEditor : CustomSyntaxEditor
{
	public readonly QueryControl QueryControl;

	public QueryEditor (QueryControl queryControl) : base (true)
	{
		QueryControl = queryControl;
		IsLineNumberMarginVisible = true;
		EditorUndoRedo.Attach (Document.UndoHistory);
		UpdateLanguage ();
		queryControl.Query.Changed += (_, _) => UpdateLanguage ();
		// What the user types reaches the language services (a typed '.' opens the completion list), behind the licence
		// check of the autocompletion commands.
		DocumentTextChanged += (_, e) =>
		{
			if (MainForm.Instance?.ShowLicensee == true)
				Services?.NotifyTextChangedLate (new LINQPad.LanguageServices.TextChangeInfo (e.OldSnapshot, e.NewSnapshot, e.TextChange?.Type, e.TypedText, e.TextChange?.Operations));
		};
		// A node of the connections explorer dragged here (before the text area takes it as text).
		AllowDrop = true;
		PreviewDragOver += (_, e) =>
		{
			if (!e.Data.GetDataPresent (typeof (RepositoryDragData))) return;
			e.Effects = e.AllowedEffects;
			e.Handled = true;
		};
		PreviewDrop += (_, e) =>
		{
			if (e.Data.GetData (typeof (RepositoryDragData)) is not RepositoryDragData data) return;
			e.Handled = true;
			DropRepositoryData (data, ActiveView.HitTest (e.GetPosition (ActiveView.VisualElement)));
		};
	}

	/// <summary>A node of the connections explorer dropped on the editor: its drag text goes in at the drop point, and the
	/// query takes its connection when that can be queried.</summary>
	void DropRepositoryData (RepositoryDragData data, IHitTestResult hit)
	{
		if (data.DragText != null)
		{
			int offset = hit.Type == HitTestResultType.TextArea ? hit.Offset : CaretOffset;
			if (Document.InsertText (TextChangeTypes.Custom, offset, data.DragText)) MoveCaret (offset + data.DragText.Length);
		}
		if (data.IsQueryable) QueryControl.Query.Repository = data.Repository;
		FocusX();
	}

	public int CaretOffset
	{
		get => ActiveView.Selection.CaretOffset;
		set => ActiveView.Selection.CaretOffset = value;
	}

	/// <summary>Wraps long lines in the view's text area.</summary>
	public bool WordWrap
	{
		get => (ActiveView?.VisualElement as TextBox)?.TextWrapping == TextWrapping.Wrap;
		set
		{
			if (ActiveView?.VisualElement is TextBox textArea)
				textArea.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
		}
	}
}
