using SqlParser;
using SqlParser.Completion;
using LINQPad.Data;
using LINQPad.ExecutionModel;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.UI;

class DynamicSchemaProvider(QueryCore query) : ISchemaProvider, ISupplementarySchemaProvider
{
	public readonly QueryCore Query = query;

	Task<IEnumerable<ExplorerItem>?>? _schemaTask;
	Repository? _schemaRepository;
	/// <summary>
	/// Lazily starts one schema fetch and caches the task, so every lookup shares it until
	/// Invalidate clears it or the query's connection changes, and the next access fetches again.
	/// </summary>
	Task<IEnumerable<ExplorerItem>?> Schema
	{
		get
		{
			if (_schemaRepository != Query.Repository) Invalidate();
			return _schemaTask ??= GetSchemaAsync(_schemaRepository = Query.Repository);
		}
	}

	public void Invalidate()
		=> _schemaTask = null;

	/// <summary>
	/// The connection's schema as its driver builds it (the explorer's items), as the SQL completion, the AI and the
	/// connection's node in the explorer read it. A connection that can't be read gives one error item with the error's text.
	/// </summary>
	internal static async Task<IEnumerable<ExplorerItem>?> GetSchemaAsync(Repository? repository)
	{
		// No repository gives an empty schema rather than null, so the lookups below return empty
		// lists instead of null.
		if (repository == null) return [ ];

		try
		{
			if (repository.DynamicSchema)
			{
				var manager = DataContextManager.Get(repository);
				var dcInfo = await manager.GetDataContextInfo().CAF();
				return dcInfo?.Schema ?? [ ];
			}
			else // static schema
			{
				return await StaticDataContextManager.GetStaticSchemaExplorerItemsAsync(repository).CAF() ?? [ ];
			}
		}
		catch (Exception ex)
		{
			return [new ExplorerItem(ex.Message, ExplorerItemKind.Category, ExplorerIcon.ConnectionError)];
		}
	}

	IEnumerable<ExplorerItem> GetEligibleChildren(IEnumerable<ExplorerItem> schema)
		=> schema.Descend(x => x.Children, x => x.Icon != ExplorerIcon.ConnectionError); // An error item can't have children & therefore can't be a valid table

	public async Task<IReadOnlyList<TabularSourceInfo>?> GetTabularSourcesAsync(string? schemaFilter = null, CancellationToken cancellationToken = default)
	{
		var schema = await Schema.CAF();

		// Cancellation is only checked after the shared task completes; the cached fetch keeps
		// running for other callers, and a cancelled call returns null rather than throwing.
		if (schema == null || cancellationToken.IsCancellationRequested) return null;

		// A table, view or table function must have at least one column (Property child); a collection link
		// (enumerable, with no children) is not one. Any icon other than View or TableFunction is reported as a Table.
		return GetEligibleChildren(schema)
			.Where(x => x.IsEnumerable
				&& x.Children?.Any(c => c.Kind == ExplorerItemKind.Property) == true
				&& x.SqlName != null
				&& (schemaFilter == null || SchemaMatches(schemaFilter, x.SqlSchemaName)))
			.Select(x => new TabularSourceInfo
		{
			Name = x.SqlName!,
			ObjectType = x.Icon switch
			{
				ExplorerIcon.View => TabularSourceType.View,
				ExplorerIcon.TableFunction => TabularSourceType.TableValuedFunction,
				_ => TabularSourceType.Table
			},
			Schema = x.SqlSchemaName
		}).ToArray();
	}

	public async Task<IReadOnlyList<ColumnReference>?> GetColumnsAsync(TableReference tr, CancellationToken cancellationToken = default)
	{
		var schema = await Schema.CAF();

		if (schema == null || cancellationToken.IsCancellationRequested) return null;

		var tableItem = GetEligibleChildren(schema).FirstOrDefault(x => x.IsEnumerable
			&& x.SqlName != null
			&& x.SqlName.EqualsNoCaseOrdinal(tr.Name)
			&& SchemaMatches(x.SqlSchemaName, tr.Schema));

		if (tableItem == null)
			return null;

		return tableItem.Children.Where(c => c.SqlName != null && c.Kind == ExplorerItemKind.Property)
			.Select(x => new ColumnReference
		{
			Name = x.SqlName!, Table = tr,
			DataType = x.SqlTypeDeclaration
		}).ToArray();
	}

	public async Task<IEnumerable<(string Name, string? Parameters)>?> GetStoredProcsAsync(string? schemaFilter = null, CancellationToken cancellationToken = default)
	{
		var schema = await Schema.CAF();

		if (schema == null || cancellationToken.IsCancellationRequested) return null;

		// Name is schema-qualified, e.g. "dbo.GetOrders". Params lists only Parameter children,
		// e.g. "(p1 int, p2 varchar(10))". With no children it is "".
		return GetEligibleChildren(schema)
			.Where(x => x.IsEnumerable
				&& x.Icon == ExplorerIcon.StoredProc
				// stored procs with columns are table-valued functions, which we handle separately
				&& !x.Children.Any(c => c.Kind == ExplorerItemKind.Property)
				&& x.SqlName != null
				&& (schemaFilter == null || SchemaMatches(schemaFilter, x.SqlSchemaName)))
			.Select(x => (Name: x.SqlSchemaName + "." + x.SqlName,
				Params: x.Children.Any()
					? "(" + string.Join(", ", x.Children
						.Where(c => c.Kind == ExplorerItemKind.Parameter)
						.Select(p => p.SqlName + " " + p.SqlTypeDeclaration)) + ")"
						: "")
			).ToArray();
	}

	public async Task<IReadOnlyList<SchemaFunctionInfo>?> GetScalarFunctionsAsync(string? schemaFilter = null, CancellationToken cancellationToken = default)
	{
		var schema = await Schema.CAF();

		if (schema == null || cancellationToken.IsCancellationRequested) return null;

		// Unlike the other lookups, IsEnumerable is not required here.
		return GetEligibleChildren(schema)
			.Where(x => x.Icon == ExplorerIcon.ScalarFunction
				&& x.SqlName != null
				&& (schemaFilter == null || SchemaMatches(schemaFilter, x.SqlSchemaName)))
			.Select(x => new SchemaFunctionInfo
			{
				Name = x.SqlName!, FunctionType = SchemaFunctionType.Scalar,
				ReturnType = x.SqlTypeDeclaration, Schema = x.SqlSchemaName
			}).ToArray();
	}

	public async Task<IEnumerable<(string Name, string? Type)>?> GetStoredProcParametersAsync(string schemaName, string procName, CancellationToken cancellationToken = default)
	{
		// Strips the schema prefix when the name begins with the schema name and a dot, e.g.
		// "dbo.GetOrders" becomes "GetOrders".
		if (procName.StartsWithOrdinal(schemaName + '.', true))
			procName = procName[(schemaName.Length + 1)..];

		var schema = await Schema.CAF();

		if (schema == null || cancellationToken.IsCancellationRequested) return null;

		var procs = GetEligibleChildren(schema).Where(x => x.IsEnumerable && x.Icon == ExplorerIcon.StoredProc).ToArray();
		// Table-valued procs (those with columns) are excluded, as in GetStoredProcsAsync. An
		// unknown proc gives an empty list; null means only no schema or cancellation.
		var proc = procs.FirstOrDefault(x => !x.Children.Any(c => c.Kind == ExplorerItemKind.Property) && SchemaMatches(schemaName, x.SqlSchemaName) && procName.EqualsNoCaseOrdinal(x.SqlName));
		if (proc == null) return [ ];

		return proc.Children.Where(c => c.Kind == ExplorerItemKind.Parameter).Select(c => (c.SqlName!, c.SqlTypeDeclaration)).ToArray()!;
	}

	public async Task<IEnumerable<string>?> GetFunctionParametersAsync(string schemaName, string functionName, CancellationToken cancellationToken = default)
	{
		if (functionName.StartsWithOrdinal(schemaName + '.', true))
			functionName = functionName[(schemaName.Length + 1)..];

		var schema = await Schema.CAF();

		if (schema == null || cancellationToken.IsCancellationRequested) return null;

		var funcs = GetEligibleChildren(schema).Where(x => (x.IsEnumerable && x.Icon == ExplorerIcon.TableFunction) || x.Icon == ExplorerIcon.ScalarFunction).ToArray();
		// Only functions with at least one parameter match, so a parameterless function also
		// yields an empty list.
		var func = funcs.FirstOrDefault(x => x.Children.Any(c => c.Kind == ExplorerItemKind.Parameter) && SchemaMatches(schemaName, x.SqlSchemaName) && functionName.EqualsNoCaseOrdinal(x.SqlName));
		if (func == null) return [ ];

		return func.Children.Where(c => c.Kind == ExplorerItemKind.Parameter).Select(c => c.SqlName + " " + c.SqlTypeDeclaration).ToArray();
	}

	/// <summary>
	/// A missing schema name on either side counts as "dbo", so an unqualified reference matches
	/// dbo objects.
	/// </summary>
	static bool SchemaMatches(string? s1, string? s2)
		=> (s1.IsEmpty() ? "dbo" : s1).EqualsNoCaseOrdinal(s2.IsEmpty() ? "dbo" : s2);
}
