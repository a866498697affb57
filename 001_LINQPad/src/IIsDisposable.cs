namespace LINQPad;

/// <summary>Implemented by objects that can tell whether they have been disposed.</summary>
public interface IIsDisposable
{
	bool IsDisposed { get; }
}
