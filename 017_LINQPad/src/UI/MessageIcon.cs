namespace LINQPad.UI
{
	/// <summary>
	/// The icon a MessageBoxEx shows beside its message (None shows no icon).
	/// </summary>
	enum MessageIcon
	{
		None,
		Information,
		Question,
		Warning,
		Error
	}
}
