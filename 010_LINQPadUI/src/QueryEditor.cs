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
