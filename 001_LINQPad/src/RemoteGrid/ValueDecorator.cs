namespace LINQPad.RemoteGrid;

/// <summary>A cell's value (one that <see cref="RecordSerializer"/> carries) with its markup; IsAsync marks a placeholder shown while the value loads.</summary>
public readonly record struct ValueDecorator (object Value, ValueMarkup? Markup)
{
	public bool IsAsync { get; init; }
}

/// <summary>The background colour of a cell or row.</summary>
public readonly record struct ValueMarkup (System.Drawing.Color Color);
