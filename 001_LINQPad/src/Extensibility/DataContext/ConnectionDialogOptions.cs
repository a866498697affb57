namespace LINQPad.Extensibility.DataContext
{
	public class ConnectionDialogOptions
	{
		public bool IsNewConnection { get; set; }
		/// <summary>Window handle of the dialog's owner.</summary>
		public IntPtr Owner { get; set; }
	}
}
