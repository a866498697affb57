/*
 * The host's output panels, as far as the charts need them: InitQuanenia readies the WPF control suite in the
 * query process, where no WPF Application may exist yet. The suite's themes live in the Application's resources,
 * so one is created (kept alive until an explicit shutdown) before ThemerX builds the theme; both steps run once.
 * (Smallest form for the charts; the panels themselves are written with RuntimeUIServices.)
 */
namespace LINQPad.UI;

static class PanelManager
{
	public static void InitQuanenia ()
	{
		if (System.Windows.Application.Current == null)
			new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };

		ThemerX.Init (false);
	}
}
