/*
 * Wraps a connection in a fresh, stateless view over its driver data.
 */
using LINQPad.Extensibility.DataContext;

namespace LINQPad.Drivers.EFCore
{
	internal static class EFStaticCxPropExtensions
	{
		public static EFStaticCxProps EFStaticProps(this IConnectionInfo cxInfo) => new EFStaticCxProps(cxInfo);
	}
}
