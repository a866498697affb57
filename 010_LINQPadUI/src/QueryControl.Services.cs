using QuaneniaSoftware.Text;
using LINQPad.UI.EditorTagging;
using LINQPad.UI.NuGetUI;

namespace LINQPad.UI;

/// <summary>The editor services of a query's tab: its editor's tags, smart tag and quick info, the panel of AI changes shown
/// as diffs, and the inline AI instruction.</summary>
partial class QueryControl
{
	TagManager _tagManager;
	SmartTag _smartTag;
	ChangesPanelBase _changesPanel;
	InlineInstructionManager _inlineInstruction;

	public TagManager TagManager => _tagManager ??= new TagManager (Editor);

	/// <summary>The editor's smart tag: code fixes and refactorings, and where the editor's context menu opens.</summary>
	public SmartTag SmartTag => _smartTag ??= new SmartTag (Editor);

	/// <summary>The panel over the editor that counts the AI changes shown in it, with Accept All and Revert All.</summary>
	public ChangesPanelBase ChangesPanel
	{
		get
		{
			if (_changesPanel != null) return _changesPanel;
			_changesPanel = ChangesPanelBase.Create (this);
			_changesPanel.SetVisible (false);
			Children.Insert (0, _changesPanel.SetDock (Dock.Top));
			return _changesPanel;
		}
	}

	/// <summary>AI changes are shown in the editor, for Apply AI Changes.</summary>
	public bool HasAIChanges => _changesPanel?.HasChanges == true;

	InlineInstructionManager InlineInstruction => _inlineInstruction ??= new InlineInstructionManager (this, ChangesPanel);

	public bool IsInlineInstructionActive => _inlineInstruction?.IsInlineInstructionActive == true;

	/// <summary>Opens the inline AI instruction at the caret (with the last instruction, or to fix the errors there).</summary>
	public void StartInlineInstruction (bool restoreOldInstruction = false, bool forErrors = false, string initialMessage = null, bool externalMode = false)
		=> InlineInstruction.Show (Editor, restoreOldInstruction, forErrors, initialMessage, externalMode);

	/// <summary>Shows the code fixes at the caret: from the bulb in the margin (lightTagsOnly), the menu is aligned to the margin and
	/// offers to toggle a breakpoint; without showMenu, the bulb is only placed.</summary>
	public void ActivateSmartTag (bool lightTagsOnly, bool showMenu)
	{
		if (showMenu) SmartTag.ActivateSmartTag (lightTagsOnly, lightTagsOnly);
		else SmartTag.CheckSuggestionsSmartTagAtCaret ();
	}

	/// <summary>Shows the quick info (and the diagnostics) at the caret.</summary>
	public void ShowQuickInfo (bool diagnosticsOnly)
		=> QuickInfoProvider.Instance.ShowQuickInfoAndDiagnosticsBSync (Editor, Editor.CaretOffset, true, diagnosticsOnly).ReportErrors ();

	/// <summary>Whether the query's text declares a Main method (a C# program; statements that do become one).</summary>
	public bool HasMainMethod () => Regex.IsMatch (Editor.Document.CurrentSnapshot.Text, @"\b(void|int|Task|Task<int>)\s+Main\s*\(");

	/// <summary>The errors of the query's text (where they are now, and their messages), that the AI assistant is told of.</summary>
	public IEnumerable<(TextSnapshotRange? Range, string Message)> GetAllErrorOffsetAndTextForAi ()
	{
		var snapshot = Editor.Document.CurrentSnapshot;
		return Editor.DiagnosticMargin.Diagnostics
			.Where (d => d.diag.IsError)
			.Select (d => (d.range.TranslateTo (snapshot) is var r && !r.IsDeleted ? r : (TextSnapshotRange?)null, d.diag.InvariantMessage))
			.ToArray();
	}

	/// <summary>The packages that the AI assistant downloaded for the code it wrote become the query's.</summary>
	public void WhitelistDownloadedNuGets (IEnumerable<LINQPad.NuGetInterop.PackageFamily> packages)
		=> Query.AddNuGetPackages (packages.Select (p => p.MainPackageRef));

	/// <summary>The text without its NuGet directives (#r "nuget: …", #:package …); with <paramref name="addToQuery"/>, the packages
	/// they name become the query's.</summary>
	public string ProcessPastedNuGets (string text, bool addToQuery)
	{
		var stripped = NuGetDirectiveExtractor.ExtractNuGetDirectives (text, out var packages);
		if (packages.Count == 0) return text;
		if (addToQuery) Query.AddNuGetPackages (packages);
		return stripped;
	}

	/// <summary>Gives the editor the height its text needs (up to three quarters of the tab), so that changes shown in it are
	/// in view; unless <paramref name="growOnly"/>, an editor that needs less goes back to its usual share.</summary>
	public void AutoSizeEditor (bool growOnly)
	{
		if (HideEditor || HideResults || ActualHeight <= 0) return;
		var needed = Math.Min (Editor.GetTotalContentHeight () + Editor.ActiveView.DefaultLineHeight, ActualHeight * 3 / 4);
		if (needed > Editor.ActualHeight)
			(_editorRow.Height, _resultsRow.Height) = (new GridLength (needed, GridUnitType.Star), new GridLength (ActualHeight - needed, GridUnitType.Star));
		else if (!growOnly)
			(_editorRow.Height, _resultsRow.Height) = (new GridLength (3, GridUnitType.Star), new GridLength (2, GridUnitType.Star));
	}
}
