namespace LINQPad.UI;

/// <summary>
/// A number that formats in the invariant culture, for text that is parsed again (such as
/// geometry paths): (Invariant&lt;double&gt;)1.5 gives "1.5" whatever the user's culture.
/// </summary>
readonly struct Invariant<T> (T value) where T : IFormattable
{
	public static explicit operator Invariant<T> (T value) => new (value);
	public override string ToString() => value.ToString (null, CultureInfo.InvariantCulture);
}
