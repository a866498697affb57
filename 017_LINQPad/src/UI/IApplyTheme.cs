/*
 * Contract for applying a theme, taking an init flag.
 */
namespace LINQPad.UI
{
	interface IApplyTheme
	{
		void ApplyTheme(bool init);
	}
}
