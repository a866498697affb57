/*
 * Turns EF Core log events into SQL script text in LINQPad's output. The provider singleton hands
 * out a new logger for each category. A logger writes only when SQL translations are enabled, the
 * level is Information or higher, and the shared static writer is set. It then pulls the
 * parameters, command type and command text from the structured state and writes them as a block
 * ending in GO.
 */
using LINQPad;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace LINQPad.Drivers.EFCore
{
	internal class EFLINQPadProvider : ILoggerProvider
	{
		public static readonly EFLINQPadProvider Instance = new EFLINQPadProvider();
		private EFLINQPadProvider() { }
		public ILogger CreateLogger(string categoryName) { return new EFLINQPadlogger(); }
		public void Dispose() { }
	}

	internal class EFLINQPadlogger : ILogger
	{
		/// <summary>
		/// Every logger shares this writer and locks on it while writing, so blocks from concurrent
		/// commands don't interleave; nothing is written while it is null.
		/// </summary>
		public static TextWriter TextWriter;

		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
		{
			if (ExecutionEngine.SqlTranslationsEnabled == false)
				return;

			if (logLevel >= LogLevel.Information)
			{
				if (TextWriter != null)
				{
					Write(state as IEnumerable<KeyValuePair<string, object>>);
				}
			}
		}

		void Write(IEnumerable<KeyValuePair<string, object>> data)
		{
			if (data == null)
				return;
			var parameters = data.FirstOrDefault(x => x.Key == "parameters").Value as string;
			var type = data.FirstOrDefault(x => x.Key == "commandType").Value as CommandType?;
			var sql = data.FirstOrDefault(x => x.Key == "commandText").Value as string;
			// Entries whose state has no string commandText produce no output.
			if (sql is null)
				return;
			lock (TextWriter)
			{
				if (!String.IsNullOrEmpty(parameters))
				{
					TextWriter.WriteLine("-- Region Parameters");
					TextWriter.WriteLine("-- " + parameters);
					TextWriter.WriteLine("-- EndRegion");
				}
				// A missing command type counts as text; TableDirect wraps the table name in a
				// select, and any other type is shown as an exec call.
				if (!type.HasValue || type == CommandType.Text)
					TextWriter.WriteLine(sql);
				else if (type == CommandType.TableDirect)
					TextWriter.WriteLine("select * from " + sql);
				else
				{
					var sb = new StringBuilder("exec ");
					sb.Append(sql);
					TextWriter.WriteLine(sb.ToString());
				}
				TextWriter.WriteLine("GO\r\n");
			}
		}

		public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
		public IDisposable BeginScope<TState>(TState state) => null;
	}
}
