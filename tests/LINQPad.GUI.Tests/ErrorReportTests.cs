using System.Net;
using System.Web;
using ErrorReporting;

namespace LINQPad.GUI.Tests;

// AppHost.Instance is shared: this test runs alone, so that no other test's host takes the fault.
[CollectionDefinition (nameof (ErrorReportTests), DisableParallelization = true)]
[Collection (nameof (ErrorReportTests))]
public class ErrorReportTests
{
	/// <summary>
	/// A command that throws (CustomUICommand's binding, or a task's ReportErrors) goes to Program.HandleException, whose GUI
	/// host shows it in the error window on the UI thread; the window's Submit (ErrorWindow.Accept) posts the report to the
	/// address that the error-report address (a setting) names; a stand-in on 127.0.0.1 records the form it gets. Without
	/// notes or an email address, those fields are left out; a server that refuses it fails the submit.
	/// </summary>
	[Fact]
	public async Task A_fault_reaches_the_error_window_and_its_report_is_posted_to_the_address_that_the_setting_names ()
	{
		var shown = new TaskCompletionSource<Exception>();
		var onUIThread = false;
		var oldHost = AppHost.Instance;
		AppHost.Instance = new GuiAppHost
		{
			PostToUIThread = a => { onUIThread = true; a(); onUIThread = false; },
			ShowFault = ex => { if (ex.Message == "my command failed" && onUIThread) shown.TrySetResult (ex); }
		};
		Exception fault;
		try
		{
			Task.Run (() => throw new InvalidOperationException ("my command failed")).ReportErrors();
			fault = await shown.Task.WaitAsync (TimeSpan.FromSeconds (30));
		}
		finally { AppHost.Instance = oldHost; }

		var port = 5900 + Random.Shared.Next (500);
		using var listener = new HttpListener();
		listener.Prefixes.Add ($"http://127.0.0.1:{port}/");
		listener.Start();
		var forms = new List<System.Collections.Specialized.NameValueCollection>();
		var status = 200;
		_ = Task.Run (async () =>
		{
			while (listener.IsListening)
			{
				var ctx = await listener.GetContextAsync();
				if (ctx.Request.HttpMethod == "GET")
					await ctx.Response.OutputStream.WriteAsync (System.Text.Encoding.UTF8.GetBytes ($" http://127.0.0.1:{port}/submit \n"));
				else
				{
					forms.Add (HttpUtility.ParseQueryString (await new StreamReader (ctx.Request.InputStream).ReadToEndAsync()));
					ctx.Response.StatusCode = status;
				}
				ctx.Response.Close();
			}
		});
		Settings.ErrorReportAddress = $"http://127.0.0.1:{port}/feedbackuri.txt";

		await ErrorReporter.SubmitFeedbackAsync ("Bug Report", "me@example.com", fault.ToString(), "It broke", true, "S1", true);
		await ErrorReporter.SubmitFeedbackAsync ("Bug Report", "", "System.Exception: boom", "", true, "S2", false);
		status = 500;
		await Assert.ThrowsAsync<HttpRequestException> (() => ErrorReporter.SubmitFeedbackAsync ("Bug Report", "", "x", "", true, "S3", false));

		Assert.Equal (3, forms.Count);
		Assert.StartsWith ("Bug Report - ", forms[0]["subject"]);
		Assert.EndsWith ("[AppTerminated]", forms[0]["subject"]);
		Assert.Equal ("me@example.com", forms[0]["email"]);
		Assert.Contains ("\r\nSession=S1\r\n", forms[0]["feedback"]);
		Assert.Contains ("\r\nNotes=It broke\r\n\r\nSystem.InvalidOperationException: my command failed", forms[0]["feedback"]);
		Assert.DoesNotContain ("[AppTerminated]", forms[1]["subject"]);
		Assert.Null (forms[1]["email"]);
		Assert.DoesNotContain ("Notes=", forms[1]["feedback"]);
	}
}
