/*
 * Explorer item that can also hold database schema info, null by default.
 */
using System;

namespace LINQPad.Extensibility.DataContext
{
	[Serializable]
	internal class DbExplorerItem : ExplorerItem
	{
		internal DbSchema.Database DbInfo = null;
	}
}
