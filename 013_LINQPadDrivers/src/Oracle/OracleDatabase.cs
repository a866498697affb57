/*
 * Wraps the base schema model for an Oracle connection and adjusts how identifiers are turned into
 * names. The constructor stores the Oracle settings and major server version before it calls the
 * base Populate step. TransformIdentifier can lower all-caps names before the base transformation
 * runs, and it keeps a trailing ID in capitals.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.CSharp.RuntimeBinder;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.Oracle
{
	internal class OracleDatabase : Database
	{
		private OracleProps _oracleProps;
		public readonly int  MajorOracleVersion;

		public OracleDatabase(
			IDynamicSchemaOptions schemaOptions,
			OracleProps           oracleProps,
			IEnumerable<Column>   columns,
			IEnumerable<ColumnAssociation>          associations, 
			IEnumerable<Parameter>                  routineParameters,
			int                   majorOracleVersion
			) : base(schemaOptions, columns, associations, routineParameters)
		{
			_oracleProps       = oracleProps;
			MajorOracleVersion = majorOracleVersion;

			Populate();
		}

		public override string TransformIdentifier(string identifier)
		{
			if (string.IsNullOrEmpty (identifier)) return identifier;

			// A name counts as all caps when every letter in it is upper case; digits and
			// underscores don't affect the test. The exact name ID is exempt. For example,
			// ORDER_ID is lowered to Order_id here.
			var quietenAllCaps = _oracleProps.QuietenAllCaps && identifier != "ID" && identifier.All (c => !char.IsLetter (c) || char.IsUpper (c));
			
			if (quietenAllCaps)
				identifier = string.Concat (identifier[0], identifier.Substring (1).ToLower());
			
			identifier = base.TransformIdentifier (identifier);
			
			// The suffix ID was lowered with the rest of the name, so a result ending in Id is
			// rewritten to end in ID.
			if (quietenAllCaps && identifier.EndsWith ("Id"))
				identifier = identifier.Substring (0, identifier.Length - 2) + "ID";
			
			return identifier;
		}
	}
}
