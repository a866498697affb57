/*
 * A bulb indicator whose tooltip tells the user to press = to replace braces with an expression
 * body. A click is reported as handled, and no other action is taken.
 */
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Commands;
using LINQPad.UI.Lexers;

namespace LINQPad.UI.EditorTagging;

class ExpressionBodyBulbLineIndicator : BulbLineIndicator
{
	public ExpressionBodyBulbLineIndicator() : base( "Press = to delete the braces in favor of an expression body", LINQPad.LanguageServices.SuggestionKind.LINQPadSpecific)
	{
	}

	public override bool OnClick(QuaneniaSoftware.Windows.Input.InputPointerButtonKind buttonKind)
	{
		return true;
	}
}
