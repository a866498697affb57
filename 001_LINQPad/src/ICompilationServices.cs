using LINQPad.Extensibility.DataContext;

namespace LINQPad;

/// <summary>
/// The services of LINQPad.Runtime.Compilation (implemented there by LINQPad.CompilationServices).
/// </summary>
public interface ICompilationServices
{
	CompilationOutput CompileForDataContext(CompilationInput input);
}
