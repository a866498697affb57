/*
 * Schema lookups beyond tables, columns and scalar functions, for stored-procedure and
 * function-argument completion: the procedures of a schema with their parameter lists, and the
 * parameters of one procedure or function. A null result means the schema was not available.
 */
namespace SqlParser.Completion;

public interface ISupplementarySchemaProvider
{
    Task<IEnumerable<(string Name, string? Parameters)>?> GetStoredProcsAsync(string? schemaFilter = null, CancellationToken cancellationToken = default);

    Task<IEnumerable<(string Name, string? Type)>?> GetStoredProcParametersAsync(string schemaName, string procName, CancellationToken cancellationToken = default);

    Task<IEnumerable<string>?> GetFunctionParametersAsync(string schemaName, string functionName, CancellationToken cancellationToken = default);
}
