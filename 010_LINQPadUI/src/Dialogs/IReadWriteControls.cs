/*
 * Declares ReadControls, and WriteControls, which returns a boolean result.
 */
namespace LINQPad.UI.Dialogs;

interface IReadWriteControls
{
	void ReadControls();
	bool WriteControls();
}
