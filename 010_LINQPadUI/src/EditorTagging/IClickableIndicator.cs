/*
 * Editor tag that can test and handle clicks for each pointer button, returning a boolean from
 * both.
 */
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Windows.Input;

namespace LINQPad.UI.EditorTagging;

interface IClickableIndicator : ITag
{
	bool CanClick(InputPointerButtonKind buttonKind);
	bool OnClick(InputPointerButtonKind buttonKind);
}
