/*
 * Extends the base schema database with the server's compatibility level; every other schema piece
 * passes unchanged to the base constructor.
 */
using System.Collections.Generic;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.SqlClient
{
	class SqlDatabase : Database
	{
		public readonly string CompatibilityLevel;
		
		public SqlDatabase (string serverName, string catalogName, string systemSchema, IDynamicSchemaOptions schemaOptions
			,IEnumerable<Column> columns, IEnumerable<ColumnAssociation> associations, IEnumerable<Parameter> routineParameters, IEnumerable<Trigger> triggers
			,Database[] linkedDatabases, string compatibilityLevel)
			: base (serverName, catalogName, systemSchema, schemaOptions, columns, associations, routineParameters, triggers, linkedDatabases)
		{
			CompatibilityLevel = compatibilityLevel;
			
			// Runs last, after CompatibilityLevel is assigned, so the value is already set while
			// Populate builds the schema.
			Populate();
		}
	}
}
