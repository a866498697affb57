// Stands in for the parsing part of the suite's text framework (QuaneniaSoftware.Text.Parsing, APS.Text.Wpf): a
// language's parser (a language service), the request a document makes for its current snapshot, and the
// dispatcher that runs requests. The threaded dispatcher runs each request on the thread pool and hands the result
// back to the document that asked (which keeps the newest).
using System.Threading.Tasks;

namespace QuaneniaSoftware.Text.Parsing
{
	/// <summary>The result of a parse, kept by the document as its ParseData.</summary>
	public interface IParseData
	{
	}

	public interface IParser
	{
		string Key { get; }
		IParseData Parse (IParseRequest request);
	}

	/// <summary>What takes the result of a parse request (the document that made it).</summary>
	public interface IParseTarget
	{
		void NotifyParseComplete (IParseRequest request, IParseData parseData);
	}

	public interface IParseRequest
	{
		/// <summary>The snapshot to parse.</summary>
		ITextSnapshot Snapshot { get; }
		IParser Parser { get; }
		IParseTarget Target { get; }
	}

	public interface IParseRequestDispatcher
	{
		void QueueRequest (IParseRequest request);
	}

	/// <summary>The dispatcher that documents send their parse requests to; when null they parse at once.</summary>
	public static class AmbientParseRequestDispatcherProvider
	{
		public static IParseRequestDispatcher Dispatcher { get; set; }
	}

	public sealed class ParseRequest : IParseRequest
	{
		public ParseRequest (ITextSnapshot snapshot, IParser parser, IParseTarget target)
		{
			Snapshot = snapshot;
			Parser = parser;
			Target = target;
		}

		public ITextSnapshot Snapshot { get; }
		public IParser Parser { get; }
		public IParseTarget Target { get; }
	}
}

namespace QuaneniaSoftware.Text.Parsing.Implementation
{
	public abstract class ParserBase : IParser
	{
		protected ParserBase (string key) => Key = key;

		public string Key { get; }

		public abstract IParseData Parse (IParseRequest request);
	}

	/// <summary>Runs each parse request on a thread-pool thread and passes the result to the request's target.</summary>
	public class ThreadedParseRequestDispatcher : IParseRequestDispatcher
	{
		public void QueueRequest (IParseRequest request)
			=> Task.Run (() => request.Target.NotifyParseComplete (request, request.Parser.Parse (request)));
	}
}
