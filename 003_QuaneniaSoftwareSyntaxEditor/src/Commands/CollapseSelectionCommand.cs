
/*
 * Collapses a non-empty selection to one of its ends. CanExecute rejects zero-length selections,
 * and Execute picks the end from the selection's normalization and the editor's
 * SelectionCollapsesToAnchor setting.
 */
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    public class CollapseSelectionCommand : EditCommand
    {
        public override bool CanExecute(EditCommandContext context)
        {
            return (!context.Selection.IsZeroLength);
        }

        public override void Execute(EditCommandContext context)
        {
            // The two flags combine as an exclusive or: normalized with anchor collapse off goes
            // right, flipping either one goes left, and both set goes right again.
            bool preferLastOffset = context.Selection.IsNormalized;
            if (context.SyntaxEditor.SelectionCollapsesToAnchor)
                preferLastOffset = !(preferLastOffset);

            if (preferLastOffset)
                context.Selection.CollapseRight();
            else
                context.Selection.CollapseLeft();
        }
    }
}
