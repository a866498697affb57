namespace LINQPad.Interop
{
	static class NHibernateHelper
	{
		/// <summary>
		/// True for an NHibernate entity proxy (its type implements NHibernate's INHibernateProxy): reading such an
		/// object's members or ToString can load it from the database, so the output shows its type name instead.
		/// </summary>
		public static bool IsNHibernateEntity (Type t)
		{
			if (t == null || t.IsValueType || t == typeof (string)) return false;
			return Util.Try (() => t.GetInterfaces ().Any (i =>
				i.FullName == "NHibernate.Proxy.INHibernateProxy" || i.FullName == "NHibernate.Proxy.DynamicProxy.IProxy"), false);
		}
	}
}
