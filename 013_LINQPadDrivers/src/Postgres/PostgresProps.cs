/*
 * Reads and writes per-connection settings kept as child elements of the connection's DriverData
 * XML, here a flag to keep snake_case names.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Linq;
using LINQPad.Extensibility.DataContext;
using System.Collections.Generic;
using System.Data.Common;

namespace LINQPad.Drivers.Postgres
{
	class PostgresProps
	{
		readonly IConnectionInfo _cxInfo;
		readonly XElement _driverData;

		public PostgresProps(IConnectionInfo cxInfo)
		{
			_cxInfo = cxInfo;
			_driverData = cxInfo.DriverData;
		}
		
		
		public bool PreserveSnakeCase
		{
			get { return GetBool("PreserveSnakeCase"); }
			// False removes the element instead of storing "False", so unset and false look the
			// same.
			set { SetValue("PreserveSnakeCase", value ? "True" : null); }
		}

		
		
		string GetString(string key) { return ((string)_cxInfo.DriverData.Element(key) ?? "").Trim(); }
		/// <summary>
		/// A missing element casts to null, which is not equal to true, so an absent setting reads
		/// as false.
		/// </summary>
		bool GetBool(string key) { return (bool?)_cxInfo.DriverData.Element(key) == true; }
		
		void SetValue(string key, string? value)
		{
			if (value == null || value.Trim().Length == 0)
				_cxInfo.DriverData.Elements(key).Remove();
			else
				_cxInfo.DriverData.SetElementValue(key, value);
		}
	}
}
