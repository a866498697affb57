
/*
 * Two editor commands that hand code-block selection contraction and expansion to the document's
 * language. Each checks the language's CodeBlockSelectionSupported flag first, and only when it is
 * set passes the editor to the matching language method; otherwise Execute does nothing.
 */
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    public class CodeBlockSelectionContractCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            if (context.SyntaxEditor.Document.Language.CodeBlockSelectionSupported)
                context.SyntaxEditor.Document.Language.CodeBlockSelectionContract(context.SyntaxEditor);
        }
    }

    public class CodeBlockSelectionExpandCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            if (context.SyntaxEditor.Document.Language.CodeBlockSelectionSupported)
                context.SyntaxEditor.Document.Language.CodeBlockSelectionExpand(context.SyntaxEditor);
        }
    }
}
