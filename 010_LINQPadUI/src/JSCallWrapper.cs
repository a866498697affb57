/*
 * Wraps a JavaScript snippet in an immediately invoked function. The function catches exceptions
 * and returns them as a string that starts with ErrorToken plus the message and stack. Eval,
 * NewFunction and MethodCall pass values as JSON literals, so strings arrive quoted and escaped.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace LINQPad.UI;

public record JSCallWrapper(string ToExecute, string UserFriendlyCode, bool IgnoreReturnValue, string SetupCode = "")
{
	public const string ErrorToken = "!^§Error:";

	public static JSCallWrapper Eval(string expression, bool ignoreReturnValue, string setupCode = "")
		=> new(ToExecute: "eval(" + Escape(expression) + ")", UserFriendlyCode: expression, IgnoreReturnValue: ignoreReturnValue, SetupCode: setupCode);

	public static JSCallWrapper NewFunction(string expression, bool ignoreReturnValue, string setupCode = "")
		=> new(ToExecute: "new Function(" + Escape(expression) + ")()", UserFriendlyCode: expression, IgnoreReturnValue: ignoreReturnValue, SetupCode: setupCode);

	public static JSCallWrapper MethodCall(string methodName, object[] args, bool ignoreReturnValue, string setupCode = "")
	{
		var fcCall = methodName + "(" + String.Join(',', args.Select(Escape)) + ")";
		return new JSCallWrapper(ToExecute: fcCall, UserFriendlyCode: fcCall, IgnoreReturnValue: ignoreReturnValue, SetupCode: setupCode);
	}

	static string Escape(object value) => JsonSerializer.Serialize(value);

	/// <summary>
	/// Finds where ToExecute begins in Build's output: the third line, one tab in, moved down by
	/// each newline in SetupCode and right by the seven characters of "return ". For example, a
	/// two-newline SetupCode with a return value gives (5, 9).
	/// </summary>
	public (int Row, int Col) RowColCodeOffset => new (
		3 + SetupCode.Count(c => c == '\n'),
		2 + (IgnoreReturnValue ? 0 : 7));
	
	public string Build() => $$"""
		(() => {
		{{SetupCode}}try {
			{{(IgnoreReturnValue ? "" : "return ")}}{{ToExecute}};
		} catch(err) {
			return '{{ErrorToken}}' + err.toString() + '\n' + err?.stack;
		}
		})()
		""";
}
