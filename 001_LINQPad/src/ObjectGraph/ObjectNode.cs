namespace LINQPad.ObjectGraph
{
	/// <summary>A node of the object graph that shows an object's members.</summary>
	public static class ObjectNode
	{
		/// <summary>
		/// True for a member that looks like a key (ID, Id, CustomerID, Customer_Id …) of an integral type, whose
		/// value is shown as it is, without number formatting (no thousands separators).
		/// </summary>
		public static bool IsKey (string memberName, Type type)
		{
			if (string.IsNullOrEmpty (memberName) || type == null) return false;
			type = Nullable.GetUnderlyingType (type) ?? type;
			if (type != typeof (int) && type != typeof (uint) && type != typeof (long) && type != typeof (ulong) &&
				type != typeof (short) && type != typeof (ushort) && type != typeof (byte) && type != typeof (sbyte))
				return false;
			return memberName.EndsWith ("ID", StringComparison.Ordinal) || memberName.EndsWith ("Id", StringComparison.Ordinal)
				|| memberName.Equals ("Key", StringComparison.OrdinalIgnoreCase) || memberName.EndsWith ("Key", StringComparison.Ordinal);
		}
	}
}
