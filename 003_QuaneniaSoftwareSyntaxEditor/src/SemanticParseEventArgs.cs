using System;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Contains the context information when a semantic parse request has been handled.
	/// </summary>
	public class SemanticParseEventArgs : EventArgs {

		// Storage members
		private SemanticParserServiceRequest request;

		/// <summary>
		/// Initializes a new instance of the <see cref="SemanticParseEventArgs"/> class.
		/// </summary>
		/// <param name="request">The <see cref="SemanticParserServiceRequest"/> instance that was processed.</param>
		public SemanticParseEventArgs(SemanticParserServiceRequest request) : base() {
			// After the parse, handlers can read ParseTimeSpan, SemanticParseData and Tag from
			// this request.
			this.request = request;
		}
		
		/// <summary>
		/// Gets the <see cref="SemanticParserServiceRequest"/> instance that was processed.
		/// </summary>
		public SemanticParserServiceRequest Request {
			get {
				return this.request;
			}
		}

	}
}
