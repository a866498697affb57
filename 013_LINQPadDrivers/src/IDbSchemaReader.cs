/*
 * Sets the contract for reading a database's schema and the type map it uses.
 */
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers
{
	internal interface IDbSchemaReader
	{
		DbTypeMap TypeMap { get; }
		Database GetDatabase (DataContextDriver driver, IConnectionInfo cxInfo);
	}
}
