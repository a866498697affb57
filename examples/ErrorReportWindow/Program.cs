// Usage: ErrorReportWindow <exception name> <message> <full details>
// Hands the error to ErrorReporter.ReportStandalone as the program's crash path would (each part Base64 UTF-8 text),
// which shows the error window until it is closed. Reports go to Settings.ErrorReportAddress (LINQPAD_ERROR_REPORT_URI).
using System.Text;

static string B64 (string s) => Convert.ToBase64String (Encoding.UTF8.GetBytes (s));

if (args.Length < 3)
{
	Console.Error.WriteLine ("Usage: ErrorReportWindow <exception name> <message> <full details>");
	return 2;
}
ErrorReporting.ErrorReporter.ReportStandalone ([Environment.ProcessPath, B64 (args[0]), B64 (args[1]), B64 (args[2])]);
return 0;
