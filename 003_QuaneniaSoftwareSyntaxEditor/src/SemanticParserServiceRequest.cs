using System;
using System.Text;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Provides context information for a pending semantic parse request processed with a <see cref="SemanticParserService"/> instance.
	/// </summary>
	public class SemanticParserServiceRequest {

		// Storage members
		private DateTime						createdDateTime;
		private Document						document;
		private string							filename;
		private SemanticParseFlags				flags;
		private string							parseHashKey;
		private TextRange						parseTextRange;
		private TimeSpan						parseTimeSpan;
		private int								priority;
		private ISemanticParserServiceProcessor	processor;
		/// <summary>
		/// By default, repeats of the same key are throttled for 250 ms.
		/// </summary>
		private int								repeatedRequestPause = 250;
		private ISemanticParseData				semanticParseData;
		private ISemanticParseDataTarget		semanticParseDataTarget;
		private object							syncRoot;
		private object							tag;
		private ITextBufferReader				textBufferReader;

		/// <summary>
		/// A priority value for high priority requests.
		/// </summary>
		public const int HighPriority = 300;

		/// <summary>
		/// A priority value for medium priority requests.
		/// </summary>
		public const int MediumPriority = 200;

		/// <summary>
		/// A priority value for low priority requests.
		/// </summary>
		public const int LowPriority = 100;


		/// <summary>
		/// Initializes a new instance of the <see cref="SemanticParserServiceRequest"/> class.
		/// </summary>
		/// <param name="priority">The priority of the request relative to other pending requests.  Higher priorities are processed before lower priority requests.</param>
		/// <param name="document">The <see cref="Document"/> on which a semantic parse request will execute.</param>
		/// <param name="parseTextRange">The parse range to parse.</param>
		/// <param name="flags">A bitwise combination of the <see cref="SemanticParseFlags"/> enumeration values that specify options.</param>
		/// <param name="processor">An <see cref="ISemanticParserServiceProcessor"/> instance which will receive the queued request.</param>
		/// <param name="semanticParseDataTarget">An <see cref="ISemanticParseDataTarget"/> instance to receive semantic parse notifications.</param>
		public SemanticParserServiceRequest(int priority, Document document, TextRange parseTextRange, SemanticParseFlags flags, ISemanticParserServiceProcessor processor, ISemanticParseDataTarget semanticParseDataTarget) {
			this.priority = priority;
			this.createdDateTime = DateTime.Now;
			this.document = document;
			// Requires a non-null document; its filename is captured now.
			this.filename = document.Filename;
			// The same document and target always produce the same key, so their queued requests
			// merge.
			this.parseHashKey = GetParseHashKey(document, semanticParseDataTarget);
			this.parseTextRange = parseTextRange;
			this.flags = flags;
			this.processor = processor;
			this.semanticParseDataTarget = semanticParseDataTarget;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SemanticParserServiceRequest"/> class.
		/// </summary>
		/// <param name="priority">The priority of the request relative to other pending requests.  Higher priorities are processed before lower priority requests.</param>
		/// <param name="filename">The filename associated with the text content.</param>
		/// <param name="text">The text to parse.</param>
		/// <param name="parseTextRange">The parse range to parse.</param>
		/// <param name="flags">A bitwise combination of the <see cref="SemanticParseFlags"/> enumeration values that specify options.</param>
		/// <param name="processor">An <see cref="ISemanticParserServiceProcessor"/> instance which will receive the queued request.</param>
		/// <param name="semanticParseDataTarget">An <see cref="ISemanticParseDataTarget"/> instance to receive semantic parse notifications.</param>
		public SemanticParserServiceRequest(int priority, string filename, string text, TextRange parseTextRange, SemanticParseFlags flags, ISemanticParserServiceProcessor processor, ISemanticParseDataTarget semanticParseDataTarget) {
			this.priority = priority;
			this.createdDateTime = DateTime.Now;
			// The text is captured at construction. With no document, InitializeTextBufferReader
			// leaves this reader unchanged.
			this.textBufferReader = new StringTextBufferReader(text, 0, 0);
			this.filename = filename;
			// The text hash is part of the key, so different texts for the same file and target
			// usually do not merge. String hash codes vary between processes in .NET Core, so
			// these keys are not stable across runs. The target must not be null.
			this.parseHashKey = filename + "?" + text.GetHashCode().ToString("x") + ":" + semanticParseDataTarget.Guid;
			this.parseTextRange = parseTextRange;
			this.flags = flags;
			this.processor = processor;
			this.semanticParseDataTarget = semanticParseDataTarget;
		}
		
		/// <summary>
		/// Initializes the text buffer reader instance.
		/// </summary>
		internal void InitializeTextBufferReader() {
			if (this.document != null) {
				// The snapshot is taken under the document's lock, so it cannot interleave with
				// edits made under that lock.
				lock (this.document.SyncRoot) {
					StringBuilder stringBuilder = this.document.GetCoreTextBuffer();
					if (stringBuilder != null) {
						this.textBufferReader = new StringTextBufferReader(
							(this.document.HeaderText != null ? this.document.HeaderText : String.Empty) + stringBuilder.ToString() + (this.document.FooterText != null ? this.document.FooterText : String.Empty),
							0,
							0,
							this.document.HeaderText != null ? this.document.HeaderText.Length : 0
						);
					}
					else
						this.textBufferReader = new StringTextBufferReader(String.Empty, 0, 0);
					// Dropping the document makes this a one-time snapshot, and the request stops
					// referencing the document.
					this.document = null;
				}
			}
		}
		
		/// <summary>
		/// Sets the parse time span.
		/// </summary>
		/// <param name="value">The parse time span.</param>
		internal void SetParseTimeSpan(TimeSpan value) {
			this.parseTimeSpan = value;
		}

		/// <summary>
		/// Gets the <see cref="SyncRoot"/> object used for SemanticParserService thread synchronization.
		/// </summary>
		internal object SyncRoot {
			get {
				return this.syncRoot;
			}
			set {
				// ParseCore sets this only for the duration of a parse and clears it afterwards.
				this.syncRoot = value;
			}
		}

		/// <summary>
		/// Gets the date and time when the request was created.
		/// </summary>
		public DateTime CreatedDateTime {
			get {
				return this.createdDateTime;
			}
		}

		/// <summary>
		/// Gets the filename associated with the text buffer.
		/// </summary>
		public string Filename {
			get {
				return this.filename;
			}
		}

		/// <summary>
		/// Gets a bitwise combination of the <see cref="SemanticParseFlags"/> enumeration values.
		/// </summary>
		public SemanticParseFlags Flags {
			get {
				return this.flags;
			}
		}
		
		/// <summary>
		/// Returns a hash used to identify a semantic parse operation with a specified <see cref="Document"/> for a specified <see cref="ISemanticParseDataTarget"/> instance.
		/// </summary>
		/// <param name="document">A <see cref="Document"/> instance.</param>
		/// <param name="semanticParseDataTarget">An <see cref="ISemanticParseDataTarget"/> instance.</param>
		/// <returns>A <see cref="string"/> representing the hash.</returns>
		public static string GetParseHashKey(Document document, ISemanticParseDataTarget semanticParseDataTarget) {
			return document.Guid + ":" + semanticParseDataTarget.Guid;
		}

		/// <summary>
		/// Gets the hash used to identify the semantic parse operation.
		/// </summary>
		public string ParseHashKey {
			get {
				return this.parseHashKey;
			}
		}

		/// <summary>
		/// Gets or sets the parse range to parse.
		/// </summary>
		/// <value>A <see cref="TextRange"/> indicating the parse range; or <c>TextRange.Empty</c> if the entire buffer should be parsed.</value>
		public TextRange ParseTextRange {
			get {
				return this.parseTextRange;
			}
			set {
				// Enqueue replaces this with the union of merged requests' ranges.
				this.parseTextRange = value;
			}
		}

		/// <summary>
		/// Gets the amount of time it took to parse.
		/// </summary>
		public TimeSpan ParseTimeSpan {
			get {
				return this.parseTimeSpan;
			}
		}

		/// <summary>
		/// Gets an <see cref="ISemanticParserServiceProcessor"/> instance which will receive the queued request.
		/// </summary>
		public ISemanticParserServiceProcessor Processor {
			get {
				return this.processor;
			}
		}

		/// <summary>
		/// Gets the priority of the request relative to other pending requests.  Higher priorities are processed before lower priority requests.
		/// </summary>
		public int Priority {
			get {
				return this.priority;
			}
		}
		
		/// <summary>
		/// Gets or sets the amount of time in milliseconds to pause before allowing the same request to be processed more than once.
		/// </summary>
		/// <value>An integer value greater than or equal to 0 indicating the amount of time in milliseconds to pause before allowing the same request to be processed more than once.</value>
		/// <remarks>When one parse completes for a particular request, a pause must occur before another one of the exact same type can be processed.  This property is typically used in scenarios where the parse takes a long time to complete or where the parse is invoked because of a frequent event.</remarks>
		public int RepeatedRequestPause {
			get {
				return this.repeatedRequestPause;
			}
			set {
				// Negative values become 0, and the service throttles only when the pause is above
				// 0.
				this.repeatedRequestPause = Math.Max(0, value);
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="ISemanticParseData"/> instance used to store parse data.
		/// </summary>
		/// <value>The <see cref="ISemanticParseData"/> instance used to store parse data.</value>
		public ISemanticParseData SemanticParseData {
			get {
				return this.semanticParseData;
			}
			set {
				this.semanticParseData = value;
			}
		}

		/// <summary>
		/// Gets an <see cref="ISemanticParseDataTarget"/> instance which will be notified when the parse completes.
		/// </summary>
		public ISemanticParseDataTarget SemanticParseDataTarget {
			get {
				return this.semanticParseDataTarget;
			}
		}

		/// <summary>
		/// Gets or sets the object that users can use to store information with the instance.
		/// </summary>
		/// <value>An Object that contains application-specific information that is associated with the object.</value>
		public object Tag {
			get {
				return this.tag;
			}
			set {
				this.tag = value;
			}
		}

		/// <summary>
		/// Gets the <see cref="ITextBufferReader"/> to parse.
		/// </summary>
		public ITextBufferReader TextBufferReader {
			get {
				return this.textBufferReader;
			}
		}

	}
}
