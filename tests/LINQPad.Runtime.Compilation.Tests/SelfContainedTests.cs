using LINQPad.ExecutionModel.SelfContained;
using Xunit;

namespace LINQPad.Runtime.Compilation.Tests;

public class SelfContainedTests
{
	const string MyExtensions = """
		<Query Kind="Program" />

		void Main()
		{
			// Write code to test your extensions here.
		}

		public static class MyExtensions
		{
			public static string Shout (this string s) => s.ToUpper() + "!";
			public static string Whisper (this string s) => s.ToLower();
		}
		""";

	const string Helpers = """
		<Query Kind="Program">
		  <Namespace>System.Globalization</Namespace>
		</Query>

		void Main() { }
		string Format (double d) => d.ToString ("F1", CultureInfo.InvariantCulture);
		string Unused () => "never";
		""";

	[Fact]
	public async Task InlinesTheLoadAndEmbedsMyExtensions ()
	{
		using var tmp = new TempFolder();
		tmp.Write (Path.Combine ("Plugins", "MyExtensions.linq"), MyExtensions);
		tmp.Write ("Helpers.linq", Helpers);
		var query = TempFolder.Open (tmp.Write ("Main.linq", """
			<Query Kind="Statements" />

			#load "Helpers.linq"
			var s = "hello".Shout();
			Console.WriteLine (s + Format (2.25));
			"""));
		Assert.True (SelfContainedShare.IsCandidate (query));

		var copy = await SelfContainedShare.BuildAsync (query);

		Assert.NotNull (copy);
		Assert.True (copy.IsUsable, string.Join ("\n", copy.Result.NewErrors));
		// Format is a method outside any class, which a Statements script can't hold.
		Assert.Equal ("'Helpers.linq'", "'" + copy.ConvertedToProgramBecause + "'");
		Assert.Equal (ScriptLanguage.Program, copy.Query.QueryKind);
		Assert.True (copy.Query.DisableMyExtensions);
		Assert.Contains ("System.Globalization", copy.Query.AdditionalNamespaces);

		var source = copy.Query.Source;
		Assert.DoesNotContain ("#load", source);
		Assert.Contains ("Shout", source);
		Assert.DoesNotContain ("Whisper", source);
		Assert.Contains ("string Format (double d)", source);
		Assert.DoesNotContain ("Unused", source);

		// The original query is untouched, and the copy compiles on its own.
		Assert.Contains ("#load", query.Source);
		var result = await copy.Query.GetCompiler (false, false).CompileAsync();
		Assert.True (result.Successful, string.Join ("\n", result.Diagnostics.Select (d => d.ToString())));
	}
}
