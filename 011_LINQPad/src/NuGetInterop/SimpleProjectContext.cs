/*
 * Adapts NuGet's project context so log output goes to up to three string callbacks, one each for
 * info, warnings and errors. Formatted Log calls are routed by level, with Debug joining Info.
 * ILogMessage overloads are dropped, and file conflicts are answered with IgnoreAll.
 */
using System;
using System.Xml.Linq;
using NuGet.Common;
using NuGet.Packaging;
using NuGet.ProjectManagement;

namespace LINQPad.NuGetInterop
{
	/// <summary>
	/// Represents an <see cref="INuGetProjectContext"/> that outputs messages to a callback method.
	/// </summary>
	internal class SimpleProjectContext : INuGetProjectContext
	{
		/// <summary>
		/// Any handler may be null; the calls that use it then do nothing.
		/// </summary>
		private Action<string> _infoMessageHandler;
		private Action<string> _warningMessageHandler;
		private Action<string> _errorMessageHandler;

		public ExecutionContext ExecutionContext => null;
		public PackageExtractionContext PackageExtractionContext { get; set; }
		public XDocument OriginalPackagesConfig { get; set; }
		public ISourceControlManagerProvider SourceControlManagerProvider => null;
		public NuGetActionType ActionType { get; set; }
		public Guid OperationId { get; set; }

		public SimpleProjectContext(Action<string> infoMessageHandler, Action<string> warningMessageHandler, Action<string> errorMessageHandler)
		{
			_infoMessageHandler = infoMessageHandler;
			_errorMessageHandler = errorMessageHandler;
			_warningMessageHandler = warningMessageHandler;
		}

		public void Log(MessageLevel level, string message, params object[] args)
		{
			// Arguments are formatted with the current culture, so Log("Added {0}", id) becomes
			// "Added " followed by the id before it is routed.
			message = string.Format(System.Globalization.CultureInfo.CurrentCulture, message, args);

			// Levels other than Info, Debug, Warning and Error are not matched and are dropped.
			switch (level)
			{
				case MessageLevel.Info:
				case MessageLevel.Debug:
					_infoMessageHandler?.Invoke(message);

					break;
				case MessageLevel.Warning:
					_warningMessageHandler?.Invoke(message);
					break;
				case MessageLevel.Error:
					_errorMessageHandler?.Invoke(message);
					break;
			}
		}

		/// <summary>
		/// Structured messages are ignored and reach no handler.
		/// </summary>
		public void Log(ILogMessage message)
		{
		}
		
		/// <summary>
		/// Unlike Log, the message is passed through as is, with no formatting.
		/// </summary>
		public void ReportError(string message) =>
			_errorMessageHandler?.Invoke(message);

		public void ReportError(ILogMessage message)
		{
		}

		/// <summary>
		/// Virtual, so a subclass can ask the user; here every conflict keeps the existing files.
		/// </summary>
		public virtual FileConflictAction ResolveFileConflict(string message) => 
			FileConflictAction.IgnoreAll;
	}
}
