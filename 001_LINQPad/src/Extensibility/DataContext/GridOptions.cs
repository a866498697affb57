namespace LINQPad.Extensibility.DataContext;

// Smallest declaration that IRuntimeUIServices needs; the grid cluster owns this file and writes the class.
public class GridOptions
{
}
