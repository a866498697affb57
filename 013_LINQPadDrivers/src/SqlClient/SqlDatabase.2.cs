/*
 * Adds a SQL Server compatibility level string to the shared Database schema model, and passes
 * every other constructor argument to the base.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;
using LINQPad.Extensibility.DataContext.UI;

namespace LINQPad.Drivers.SqlClient;

internal class SqlDatabase : Database
{
	public readonly string CompatibilityLevel;

	public SqlDatabase (string serverName, string catalogName, string? systemSchema, IDynamicSchemaOptions schemaOptions, IEnumerable<Column> columns, IEnumerable<ColumnAssociation> associations, IEnumerable<Parameter>? routineParameters, IEnumerable<Trigger>? triggers, Database[] linkedDatabases, string compatibilityLevel)
		: base(serverName, catalogName, systemSchema, schemaOptions, columns, associations, routineParameters, triggers, linkedDatabases)
	{
		CompatibilityLevel = compatibilityLevel;
		// The compatibility level is assigned before Populate is called, so the field already
		// holds its value while Populate runs.
		Populate();
	}
}
