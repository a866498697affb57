using System.Reflection;

namespace LINQPad.Extensibility.DataContext
{
	/// <summary>
	/// A driver whose typed data context is the user's own compiled type (ICustomTypeInfo).
	/// </summary>
	public abstract class StaticDataContextDriver : DataContextDriver
	{
		/// <summary>The schema explorer tree for the user's data-context type.</summary>
		public abstract List<ExplorerItem> GetSchema (IConnectionInfo cxInfo, Type customType);

		/// <summary>
		/// Creates an instance of the user's data-context type, passing GetContextConstructorArguments
		/// to its constructor.
		/// </summary>
		public object InstantiateBaseContext (IConnectionInfo cxInfo)
		{
			var path = cxInfo.CustomTypeInfo.GetAbsoluteCustomAssemblyPath ();
			var assembly = LoadAssemblySafely (path) ?? throw new FileNotFoundException ("Cannot load the data-context assembly.", path);
			var type = assembly.GetType (cxInfo.CustomTypeInfo.CustomTypeName, true);
			var args = GetContextConstructorArguments (cxInfo) ?? [];
			try
			{
				return Activator.CreateInstance (type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.CreateInstance, null, args, null);
			}
			catch (TargetInvocationException ex) when (ex.InnerException != null)
			{
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw (ex.InnerException);
				throw;
			}
		}
	}
}
