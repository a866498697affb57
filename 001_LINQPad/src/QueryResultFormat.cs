namespace LINQPad;

/// <summary>The form in which a query run from code (Util.Run) returns its results.</summary>
public enum QueryResultFormat
{
	Text,
	Html
}
