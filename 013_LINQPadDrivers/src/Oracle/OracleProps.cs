/*
 * Exposes Oracle-specific connection settings that are stored as child elements of the
 * connection's DriverData XML. Getters treat a missing element as false, or as an empty trimmed
 * string. Setters remove the element when the value is null or blank, so false flags and empty
 * text leave no element behind. The Legacy properties are read-only views of other keys.
 */
using System;
using System.Xml.Linq;
using LINQPad;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.Drivers.Oracle
{
	/// <summary>Extra properties on top of ctx.ConnectionInfo</summary>
	internal class OracleProps
	{
		private readonly IConnectionInfo _cxInfo;
		private readonly XElement        _driverData;

		public OracleProps (IConnectionInfo cxInfo)
		{
			_cxInfo                          = cxInfo;
			_driverData                      = cxInfo.DriverData;
		}

		public bool QuietenAllCaps
		{
			get => GetBool ("QuietenAllCaps");
			set => SetValue ("QuietenAllCaps", value ? "True" : null);
		}

		public bool IncludeRecycledTables 
		{
			get => GetBool ("IncludeRecycledTables");
			set => SetValue ("IncludeRecycledTables", value ? "True" : null);
		}

		public string ServiceName 
		{
			get => GetString ("ServiceName"); 
			set => SetValue ("ServiceName", value);
		}

		public string ConnectAs 
		{
			get => GetString ("ConnectAs"); 
			// The text (default), in any letter case, is stored as empty, which removes the
			// element. Any other value is stored upper-cased.
			set => SetValue ("ConnectAs", string.Equals (value, "(default)", StringComparison.OrdinalIgnoreCase) ? "" : value?.ToUpperInvariant ());
		}

		public string OtherSchemas
		{
			get => GetString ("OtherSchemas");
			set => SetValue ("OtherSchemas", value);
		}

		public bool MapNumeric1ToBool
		{
			// Only PreserveNumeric1 is stored, and this property is its inverse. So with no
			// element present, one-digit NUMBER columns map to bool in GetDbTypeInfo.
			get => !PreserveNumeric1;
			set => PreserveNumeric1 = !value;
		}

		public bool PreserveNumeric1 {
			get => GetBool ("PreserveNumeric1"); 
			set => SetValue ("PreserveNumeric1", value ? "True" : null);
		}

		public string LegacyHome => GetString ("Home");

		public string LegacySID => GetString ("SID");

		public bool LegacyUseDirectMode => ! LegacyUseOciMode;

		/// <summary>
		/// A missing element reads as false, so LegacyUseDirectMode is true by default.
		/// </summary>
		public bool LegacyUseOciMode => ((bool?) _cxInfo.DriverData.Element ("UseOciMode")).GetValueOrDefault ();

		/// <summary>
		/// Both helpers read DriverData at call time, so changes made through SetValue show up at
		/// once.
		/// </summary>
		private string GetString (string key) => ((string) _cxInfo.DriverData.Element (key) ?? "").Trim ();

		private bool GetBool (string key) => ((bool?) _cxInfo.DriverData.Element (key)).GetValueOrDefault ();

		private void SetValue (string key, string value)
		{
			if (value == null || value.Trim ().Length == 0)
				_cxInfo.DriverData.Elements (key).Remove ();
			else
				 _cxInfo.DriverData.SetElementValue (key, value);
		}
	}
}
