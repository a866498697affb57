namespace LINQPad.RemoteGrid;

/// <summary>The cells of a grid to copy or export: rows RowStart to RowEnd, the fields given, with or without the headers.</summary>
public record UIGridSelection (int RowStart, int RowEnd, int[] RealColumnIndexes, bool IncludeHeaders);
