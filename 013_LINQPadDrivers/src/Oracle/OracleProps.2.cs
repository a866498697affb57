/*
 * Reads and writes Oracle connection options as child elements of the connection's DriverData XML,
 * with one element per option name. Boolean options are stored as "True" when set and removed when
 * cleared, so a missing element reads as false. If DriverData is null, getters return false or an
 * empty string and setters do nothing. The Legacy properties only read the older keys "Home",
 * "SID" and "UseOciMode".
 */
#nullable enable

using LINQPad.Extensibility.DataContext;
using System;
using System.Xml.Linq;

namespace LINQPad.Drivers.Oracle
{
	internal class OracleProps
	{
		private readonly IConnectionInfo _cxInfo;
		private readonly XElement? _driverData;
		
		public OracleProps(IConnectionInfo cxInfo)
		{
			_cxInfo = cxInfo;
			_driverData = cxInfo.DriverData;
		}
		
		public bool QuietenAllCaps
		{
			get => GetBool(nameof(QuietenAllCaps));
			set => SetValue(nameof(QuietenAllCaps), value ? "True" : null);
		}

		public bool IncludeRecycledTables
		{
			get => GetBool(nameof(IncludeRecycledTables));
			set => SetValue(nameof(IncludeRecycledTables), value ? "True" : null);
		}

		public string? ServiceName
		{
			get => GetString(nameof(ServiceName));
			set => SetValue(nameof(ServiceName), value);
		}

		public string? ConnectAs
		{
			get => GetString(nameof(ConnectAs));
			// Entering "(default)" in any case stores an empty string, which removes the element;
			// any other value is stored in upper case.
			set => SetValue(nameof(ConnectAs), string.Equals(value, "(default)", StringComparison.OrdinalIgnoreCase) ? "" : value?.ToUpperInvariant());
		}

		public string? OtherSchemas
		{
			get => GetString(nameof(OtherSchemas));
			set => SetValue(nameof(OtherSchemas), value);
		}

		/// <summary>
		/// Stored inversely as PreserveNumeric1, so a missing element means mapping is on.
		/// </summary>
		public bool MapNumeric1ToBool {
			get => ! PreserveNumeric1;
			set => PreserveNumeric1 = ! value;
		}

		public bool PreserveNumeric1
		{
			get => GetBool("PreserveNumeric1");
			set => SetValue("PreserveNumeric1", value ? "True" : null);
		}
		
		public string? LegacyHome => GetString("Home");

		public string? LegacySID => GetString("SID");

		public bool LegacyUseDirectMode => ! LegacyUseOciMode;
		public bool LegacyUseOciMode => ((bool?)_cxInfo.DriverData?.Element("UseOciMode")).GetValueOrDefault();

		/// <summary>
		/// A missing element or a missing DriverData yields "" rather than null, and values are
		/// trimmed.
		/// </summary>
		string? GetString(string key) => (_cxInfo.DriverData?.Element(key)?.Value ?? "").Trim();
		bool GetBool(string key) => ((bool?)_cxInfo.DriverData?.Element(key)).GetValueOrDefault();
		void SetValue(string key, string? value)
		{
			// Null, empty or whitespace values delete every element with this key instead of
			// storing a blank.
			if (value == null || value.Trim().Length == 0) 
				_cxInfo.DriverData?.Elements(key).Remove();
			else _cxInfo.DriverData?.SetElementValue(key, value);
		}
	}
}
