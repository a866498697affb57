using LINQPad.LanguageServices;
using LINQPad.UI.EditorTagging;

namespace LINQPad.UI;

/// <summary>The query editor's language services, tags, smart tag and diagnostics tips.</summary>
partial class QueryEditor
{
	/// <summary>The language services of the query's text (completion, quick info, code fixes); null for a language that has none.</summary>
	public EditorServices Services { get; set; }

	/// <summary>What quick info evaluates the locals under the pointer with, while the debugger is stopped.</summary>
	public object LocalEvalulator { get; set; }

	public TagManager TagManager => QueryControl.TagManager;
	public SmartTag SmartTag => QueryControl.SmartTag;

	/// <summary>Shows the diagnostics at the offset in a tip placed against the target.</summary>
	public bool ShowDiagnostics (int offset, PlacementMode placementMode, UIElement placementTarget)
		=> QuickInfoProvider.Instance.ShowDiagnostics (this, offset, placementMode, placementTarget);

	/// <summary>Lines are wrapped as the user chose, except while AI changes are shown in the editor.</summary>
	public void UpdateWordWrapMode ()
		=> WordWrap = MainForm.Instance?.WordWrap == true && TagManager.DiffHeaders.Count == 0 && TagManager.ProposedDiffHeaders.Count == 0;

	/// <summary>The editor has no margin of AI changes of its own: their headers and highlights are its adornments.</summary>
	public void UpdateDiffMargin ()
	{
	}

	/// <summary>A bulb goes on the caret's line when code fixes are offered there.</summary>
	partial void OnCaretMoved () => QueryControl.SmartTag.CheckSuggestionsSmartTagAtCaret ();
}
