using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Text.Tagging.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation;
using LINQPad.UI.EditorTagging;

namespace LINQPad.UI;

/// <summary>
/// The tags of a query's editor: AI changes (applied as diffs, or proposed), their inserted and deleted lines, the
/// inline instruction, and the code-fix bulb and its target. It makes the taggers over the editor's document and the
/// adornment managers that show their tags in the editor's view.
/// </summary>
class TagManager
{
	public readonly DiffHeaderTagger DiffHeaders;
	public readonly CollectionTagger<InsertionTag> Insertions;
	public readonly ProposedDiffHeaderTagger ProposedDiffHeaders;
	public readonly ProposedInsertionTagger ProposedInsertions;
	public readonly CollectionTagger<ProposedDeletionTag> ProposedDeletions;
	public readonly InlineInstructionTagger InlineInstruction;
	public readonly CollectionTagger<ClassificationTag> CodeFixTarget;
	public readonly IndicatorTagger<BulbLineIndicator> BulbIndicator;
	public readonly IndicatorTagger<BreakpointIndicator> Breakpoints;

	public TagManager (QueryEditor editor)
	{
		var view = editor.ActiveView;
		var document = editor.Document;
		DiffHeaders = new DiffHeaderTagger (view);
		Insertions = new CollectionTagger<InsertionTag> ("InsertionTagger", null, document, false);
		ProposedDiffHeaders = new ProposedDiffHeaderTagger (view);
		ProposedInsertions = new ProposedInsertionTagger (view);
		ProposedDeletions = new CollectionTagger<ProposedDeletionTag> ("ProposedDeletionTagger", null, document, false);
		InlineInstruction = new InlineInstructionTagger (view);
		CodeFixTarget = new CollectionTagger<ClassificationTag> ("CodeFixTargetTagger", null, document, false);
		BulbIndicator = new IndicatorTagger<BulbLineIndicator> ("BulbIndicatorTagger", document);
		Breakpoints = new IndicatorTagger<BreakpointIndicator> ("BreakpointIndicatorTagger", document);

		new DiffHeaderAdornmentManager (view);
		new InsertionAdornmentManager (view);
		new ProposedInsertionAdornmentManager (view);
		new ProposedDeletionAdornmentManager (view);
	}

	/// <summary>Indicators of one kind, each on a line.</summary>
	public class IndicatorTagger<T> (string key, ICodeDocument document) : IndicatorClassificationTaggerBase<T> (key, document) where T : ITag;
}
