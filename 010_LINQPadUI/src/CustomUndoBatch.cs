/*
 * Carries a BatchKey and exposes it, as a plain object, through ICustomUndoBatch.
 */
using QuaneniaSoftware.Text.Undo;
using LINQPad.UI.EditorTagging;

// ReSharper disable once CheckNamespace

namespace LINQPad.UI
{
	internal record CustomUndoBatch(BatchKey BatchKey) : ICustomUndoBatch
	{
		object? ICustomUndoBatch.BatchKey => BatchKey;
	}
}
