namespace LINQPad;

/// <summary>The form in which Util.Run gives a query's output.</summary>
public enum QueryResultFormat { Html, Text }
