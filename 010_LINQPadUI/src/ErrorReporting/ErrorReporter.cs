using LINQPad;
using LINQPad.Web;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
// The project's global usings bring WPF's Application: the standalone report runs Avalonia's.
using Application = Avalonia.Application;

namespace ErrorReporting
{
	public class ErrorReporter
	{
		/// <summary>
		/// Expects args[1..3] as Base64 UTF-8 text. Missing or malformed arguments throw, are
		/// logged, and no window is shown. The handlers are registered first so later failures are
		/// logged too.
		/// </summary>
		public static void ReportStandalone(string[] args)
		{
			// This will be called in a fresh instance of the executable (within the same process).
			// We can't use anything that refers to LINQPad's install directory - or anything else, for that matter.

			try
			{
				AppDomain.CurrentDomain.UnhandledException += (sender, f) => Log(f.ExceptionObject as Exception);

				// Subscribed to TaskScheduler.UnobservedTaskException at app launch
				TaskScheduler.UnobservedTaskException += (sender, taskArgs) =>
				{
					// Avoid potential for handling errors caused by other impleementations
					if (taskArgs.Observed) return;

					// Mark as observed so that .NET doesn't terminate
					taskArgs.SetObserved();

					Log(taskArgs.Exception);
				};

				/*
				0. Executable name
				1. Exception name
				2. Exception post
				3. Original exception
				*/
				var exception = Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
				var exPost = Encoding.UTF8.GetString(Convert.FromBase64String(args[2]));
				var rawDetails = Encoding.UTF8.GetString(Convert.FromBase64String(args[3]));

				// Setup without starting, then Run blocks until the error window closes.
				var appBuilder = AppBuilder.Configure<Application>().UsePlatformDetect().SetupWithoutStarting();
				Application app = appBuilder.Instance!;
				app.Styles.Add(new FluentTheme());

#pragma warning disable CA1416
				app.Run(new AvaloniaErrorWindow(exception, exPost, rawDetails));
#pragma warning restore CA1416
			}
			catch (Exception ex)
			{
				Log(ex);
			}
		}

		/**
			<summary>
				Submit feedback or an error report.
			</summary>
			<param name="title">The subject of the report.</param>
			<param name="sender">Your email address (optional).</param>
			<param name="msg">
				A raw message (typically an exception) to submit as the feedback content.
			</param>
			<param name="notes">
				Additional info to include.
				Can be blank.
			</param>
			<param name="coreFieldsOnly">Indicates whether to leave out the extra environment fields.</param>
			<param name="sessionID">The session identifier to include in the report.</param>
			<param name="appTerminated">Indicates whether the application was terminated.</param>
		*/
		internal static async Task SubmitFeedbackAsync(string title, string sender, string msg, string notes, bool coreFieldsOnly, string sessionID, bool appTerminated)
		{
			var client = WebHelper.GetHttpClient();
			// The feedback address is fetched (from the error-report address that Settings holds) on every
			// call and trimmed of surrounding whitespace. If the fetch fails, the call throws before anything is posted.
			var feedbackUri = (await client.GetStringAsync(Settings.ErrorReportAddress).CAF()).Trim();

			var data = new List<KeyValuePair<string, string>>();

			var exInfo = msg;

			// Stays "?" if the version lookup throws.
			var fwVersion = "?";

			try
			{
				fwVersion = Settings.GetRunningNetCoreVersion();
			}
			catch { }

			// Example: "LINQPad Bug Report - PC1 [AppTerminated]".
			data.Add(new ("subject", title + " - " + Environment.MachineName + (GlobalConstants.IsXPF ? " [XPF]" : "") + (appTerminated ? " [AppTerminated]" : "") + (Settings.IsWine ? " [Wine]" : "")));

			// The email field is left out when no address was given.
			if (!string.IsNullOrEmpty(sender))
				data.Add(new ("email", sender));

			// Lines are CRLF-separated. Notes appear only when non-empty, and the message follows
			// after a blank line.
			data.Add(new ("feedback", DateTimeOffset.Now.ToString("o") + "\r\nSession=" + sessionID + "\r\nVersion=" + Settings.VersionInfo + "\r\nOS=" + Environment.OSVersion + (GlobalConstants.IsMac ? " (OSX)" : "") +
				"\r\nCores=" + Environment.ProcessorCount +
				"\r\nFW.Host=" + fwVersion + "\r\n" +
				(coreFieldsOnly ? "" : GetOtherFields()) +
				(string.IsNullOrEmpty(notes) ? "" : "\r\nNotes=" + notes) + "\r\n\r\n" + exInfo));

			using var content = new FormUrlEncodedContent(data);
			var response = await client.PostAsync(feedbackUri, content).CAF();
			// A non-success status throws to the caller, which shows the error.
			response.EnsureSuccessStatusCode();
		}

		static void Log(Exception? ex) => LogCore.Write(GetRelevantError(ex));

		/// <summary>Get the error message to display to the user.</summary>
		static string? GetRelevantError(Exception? ex)
		{
			if(ex is null) return null;

			var innerError = GetRelevantError(ex.InnerException);

			return ex.GetType().Name + " - " + ex.Message + ex.StackTrace + (innerError == null ? "" : "\r\n\r\n Inner exception: " + innerError);
		}

		/// <summary>
		/// DPI is rounded to two places with invariant culture (1.254 becomes "1.25") and is
		/// skipped on macOS. AI: 0 means disabled, 1 means enabled, and 2 means enabled with
		/// automatic completions.
		/// </summary>
		static string GetOtherFields()
		{
			return "FW.Script=" + UtilCore.Try(() => FrameworkResolver.Default.NetCoreVersion) +
				"\r\nTheme=" + UtilCore.Try(() => LINQPad.UI.ThemerX.IsDark ? "Dark" : "Light") +
				(UtilCore.Try(() => LINQPad.UI.ThemerX.HighContrast, false) ? "\r\nHighContrast=True" : "") +
				(GlobalConstants.IsMac ? "" : "\r\nDPI=" + UtilCore.Try(() => Convert.ToString(Math.Round(Settings.LastDpi, 2), System.Globalization.CultureInfo.InvariantCulture))) +
				"\r\nAI=" + UtilCore.Try(() => !AIOptions.Instance.Enabled ? "0" : AIOptions.Instance.EnableAutomaticCompletions ? "2" : "1") +
				"\r\nEditor=" + UtilCore.Try(() => UserOptions.Instance.ViEnabled ? "vi" : "Standard") +
				(GlobalConstants.IsMac && LocalUserOptions.Instance.MacOSModifierKeyHandlingMode != 0 ? $"\r\nMODIFIER KEY HANDLING={LocalUserOptions.Instance.MacOSModifierKeyHandlingMode}" : "") +
				"\r\nBrowser=" + UtilCore.Try(() => LINQPad.UI.WebView2Util.GetStatusString());
		}
	}

	static class ErrorReportingExtensions
	{
		/// <summary>
		/// Shorthand for ConfigureAwait(false): continuations do not return to the captured
		/// context.
		/// </summary>
		public static System.Runtime.CompilerServices.ConfiguredTaskAwaitable CAF(this Task task) => task.ConfigureAwait(continueOnCapturedContext: false);
		public static System.Runtime.CompilerServices.ConfiguredTaskAwaitable<T> CAF<T>(this Task<T> task) => task.ConfigureAwait(continueOnCapturedContext: false);
	}
}
