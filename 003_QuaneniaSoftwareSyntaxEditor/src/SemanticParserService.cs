using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Describes a service that allows callers to queue semantic parse requests.  The service then processes the requests on a background thread.
	/// </summary>
	public class SemanticParserService {

		/// <summary>
		/// Everything is static; the queue and worker thread are shared by the whole process.
		/// </summary>
		private SemanticParserService() {}																// Private constructor since all members should be static
			
		// Storage members
		private static DateTime		lastParseDateTime = DateTime.MinValue;
		/// <summary>
		/// Pulsed after each completed parse to wake a WaitForParse caller.
		/// </summary>
		private static object		mainThreadSync = new object();
		/// <summary>
		/// Locking the queue also guards currentParseHashKey, lastParseHashKey, lastParseDateTime
		/// and parserThread.
		/// </summary>
		private static ArrayList	parseQueue = new ArrayList();
		/// <summary>
		/// The worker waits on this object, and enqueuers and Stop pulse it.
		/// </summary>
		private static object		parserThreadSync = new object();

		private static string		currentParseHashKey;								// The hash key of the current parse, or null
		private static volatile bool		enabled;											// Indicates whether the service has been enabled; this is volatile since it may be accessed from multiple threads
		private static string		lastParseHashKey;									// The hash key of the last parsed request
		private static Thread		parserThread;										// The background thread that processes parse requests

		/// <summary>
		/// Gets a value indicating whether the service is enabled.
		/// </summary>
		/// <value><c>true</c> if the service is running; otherwise, <c>false</c>.</value>
		private static bool Enabled {
			get {
				return enabled;
			}
			set {
				// Only a real change starts or stops the thread, so calling Start twice creates no
				// second thread.
				if (enabled != value) {
					enabled = value;
					if (enabled)
						StartParserThread();
					else
						StopParserThread();
				}
			}
		}
		
		/// <summary>
		/// Enqueues a specified semantic parse request.
		/// </summary>
		/// <param name="request">A <see cref="SemanticParserServiceRequest"/> describing the context of the required semantic parse.</param>
		private static void Enqueue(SemanticParserServiceRequest request) {
			// Process this directly if not enabled
			if (!enabled) {
				// While disabled, the parse runs synchronously on the caller's thread, with no
				// priority ordering, merging or repeat pause.
				ParseCore(request);
				return;
			}

			// The worker is pulsed only when the queue was empty. Otherwise it is either parsing
			// or waiting with a timeout, and it rechecks the queue afterwards.
			bool parserWasPending = false;
			// Handle thread synchronization
			lock (parseQueue) {

				// Determine if the parser was already pending
				parserWasPending = parseQueue.Count > 0;

				// Search for a duplicate, existing request and remove it
				if (request.ParseHashKey != null) {
					// At most one request per key stays queued. The new request absorbs the old
					// one's range and replaces it, taking the new priority and position.
					for (int i = parseQueue.Count - 1; i >= 0; i--) {
						if (((SemanticParserServiceRequest)parseQueue[i]).ParseHashKey == request.ParseHashKey) {
							request.ParseTextRange = TextRange.Union(request.ParseTextRange, ((SemanticParserServiceRequest)parseQueue[i]).ParseTextRange);
							parseQueue.RemoveAt(i);
							break;
						}
					}
				}

				// Look through the queue for an item with a lower priority
				bool inserted = false;
				// The queue is kept in descending priority, with first-in first-out order among
				// equals. Example: for priorities 300, 200, 200, 100, a new 200 goes in at index
				// 3, after both existing 200s.
				for (int i = 0; i < parseQueue.Count; i++) {
					if (request.Priority > ((SemanticParserServiceRequest)parseQueue[i]).Priority) {
						inserted = true;
						parseQueue.Insert(i, request);
						break;
					}
				}
				
				// Append at the end if the queue is empty or all existing requests had the same or greater priority
				if (!inserted)
					parseQueue.Add(request);

				// Requesting the most recently parsed key again restarts its pause window, so a
				// stream of such requests keeps deferring it.
				if (request.ParseHashKey == lastParseHashKey)
					lastParseDateTime = DateTime.Now;
			}
			
			// If the parser was not already pending, signal the thread
			if (!parserWasPending) {
				// Handle thread synchronization
				lock (parserThreadSync)
					Monitor.Pulse(parserThreadSync);
			}
		}

		/// <summary>
		/// Invokes the specified delegate handler on the main thread.
		/// </summary>
		/// <param name="control">The <see cref="Control"/> to use to invoke on the main thread.</param>
		/// <param name="method">The method handler.</param>
		/// <param name="args">The delegate arguments.</param>
		/// <param name="useBeginInvoke"><c>true</c> to use <c>BeginInvoke</c> instead of <c>Invoke</c>.</param>
		/// <returns>An object that is returned by the delegate.</returns>
		internal static object InvokeOnMainThread(Control control, Delegate method, object[] args, bool useBeginInvoke) {
			// On the control's own thread the delegate runs directly. BeginInvoke returns an
			// IAsyncResult rather than the delegate's result.
			if (control.InvokeRequired) {
				if (useBeginInvoke)
					return control.BeginInvoke(method, args);
				else
					return control.Invoke(method, args);
			}
			else
				return method.DynamicInvoke(args);
		}

		/// <summary>
		/// Performs the core semantic parse operation associated with the specified request.
		/// </summary>
		/// <param name="request">A <see cref="SemanticParserServiceRequest"/> describing the context of the required semantic parse.</param>
		private static void ParseCore(SemanticParserServiceRequest request) {
			// Handle thread synchronization
			lock (parseQueue) {
				// Publishing the key before parsing lets IsBusy and WaitForParse see it, and it
				// lets the worker defer queued requests with the same key.
				currentParseHashKey = request.ParseHashKey;
			}

			// Handle thread synchronization
			lock (mainThreadSync)
				request.SyncRoot = mainThreadSync;
				
			try {
				// Initialize the text buffer reader
				request.InitializeTextBufferReader();

				// The measured time covers only the processor call, not building the text reader.
				DateTime parseStartTimestamp = DateTime.Now;

				// Call the parse processor
				if (request.Processor != null)
					request.Processor.Process(request);

				request.SetParseTimeSpan(DateTime.Now - parseStartTimestamp);

				// Fire the semantic parse complete event
				if (request.SemanticParseDataTarget != null)
					request.SemanticParseDataTarget.NotifySemanticParseComplete(request);
			}
			finally {
				// Handle thread synchronization
				lock (parseQueue) {
					// The completion time starts the repeat pause window for this key.
					currentParseHashKey = null;
					lastParseHashKey = request.ParseHashKey;
					lastParseDateTime = DateTime.Now;
				}

				// Handle thread synchronization
				lock (mainThreadSync) {
					// Pulse wakes only one WaitForParse caller; any others wait out their timeout.
					request.SyncRoot = null;
					Monitor.Pulse(mainThreadSync);
				}
			}
		}
		
		/// <summary>
		/// Processes all queued requests.  This is the parser thread method.
		/// </summary>
		private static void ProcessParseQueue() {
			SemanticParserServiceRequest request = null;
			while ((IsRunning) && (parserThread == Thread.CurrentThread)) {

				// First look for an item with no repeated request pause
				bool hasItems;
				// When every queued request is deferred, the worker sleeps for the shortest
				// remaining pause, capped at 10 seconds.
				int minimumPauseDuration = 10000;
				// Handle thread synchronization
				lock (parseQueue) {
					hasItems = parseQueue.Count > 0;
					if (hasItems) {
						// The scan follows priority order and takes the first request that is not
						// deferred, so a lower priority request can run ahead of a deferred higher
						// one.
						for (int i = 0; i < parseQueue.Count; i++) {
							request = (SemanticParserServiceRequest)parseQueue[i];
							if (request.RepeatedRequestPause > 0) {
								if (request.ParseHashKey == currentParseHashKey) {
									// A key still being parsed waits a full pause plus a 100 ms
									// margin.
									minimumPauseDuration = Math.Min(minimumPauseDuration, request.RepeatedRequestPause + 100);
									request = null;
									continue;
								}
								else if (request.ParseHashKey == lastParseHashKey) {
									TimeSpan timeSpan = DateTime.Now - lastParseDateTime;
									if (timeSpan.TotalMilliseconds < request.RepeatedRequestPause) {
										// Example: with a 250 ms pause and 100 ms elapsed, the
										// wait is 250 - 100 + 100 = 250 ms.
										minimumPauseDuration = Math.Min(minimumPauseDuration, (int)(request.RepeatedRequestPause - timeSpan.TotalMilliseconds) + 100);
										request = null;
										continue;
									}
								}
							}
							// If this point is reached, a request has been found
							parseQueue.RemoveAt(i);
							break;
						}
					}
				}

				// If there are more requests but we didn't find one
				//		because one needs to wait for a pause duration
				if ((hasItems) && (request == null)) {
					// Handle thread synchronization
					lock (parserThreadSync)
						Monitor.Wait(parserThreadSync, minimumPauseDuration);
				}
				else {
					// Reached with an empty queue, or with a request taken from the queue.
					if (request != null) {
						try {
							ParseCore(request);
						}
						catch (Exception) {
							// A failed request is dropped so that the worker keeps serving the queue.
						}
						request = null;
					}
					
					// Handle thread synchronization
					lock (parserThreadSync) {
						lock (parseQueue)
							hasItems = parseQueue.Count > 0;

						// If there are no more items wait for a request to be submitted
						if ((!hasItems) && (parserThread == Thread.CurrentThread))
							Monitor.Wait(parserThreadSync);
					}
				}
			}
		}

		/// <summary>
		/// Starts the background thread that processes parse requests.
		/// </summary>
		private static void StartParserThread() {
			// Handle thread synchronization
			lock (parseQueue) {
				if (parserThread == null) {
					parserThread = new Thread(new ThreadStart(ProcessParseQueue));
					// Background, so the thread never keeps the process alive, and below normal
					// priority so parsing yields to the UI.
					parserThread.Priority = ThreadPriority.BelowNormal;
					parserThread.IsBackground = true;
					parserThread.Name = "SyntaxEditor.SemanticParserService";
				}

				// Start the thread
				//   NOTE: This occurs outside the if statement incase the thread
				//   has previously been stopped and it needs to be restarted
				parserThread.Start();
			}
		}
		
		/// <summary>
		/// Stops the background thread that processes parse requests.
		/// </summary>
		private static void StopParserThread() {
			// Handle thread synchronization
			lock (parseQueue) {
				if (parserThread != null) {
					// The enabled flag is already false here, so the woken thread's loop exits.
					parserThread = null;
				}

				// Clear all parse data
				parseQueue.Clear();
			}

			// Wake the thread so that it notices the service is disabled and exits
			lock (parserThreadSync)
				Monitor.Pulse(parserThreadSync);
		}

		/// <summary>
		/// Gets an array of <see cref="SemanticParserServiceRequest"/> objects pending a semantic parse.
		/// </summary>
		public static SemanticParserServiceRequest[] GetPendingRequests {
			get {
				// Handle thread synchronization
				lock (parseQueue) {
					// The result is a snapshot; later queue changes do not affect it.
					SemanticParserServiceRequest[] result = new SemanticParserServiceRequest[parseQueue.Count];
					parseQueue.CopyTo(result);
					return result;
				}
			}
		}
		
		/// <summary>
		/// Returns a value indicating whether the queue contains a pending request with the specified parse hash.
		/// </summary>
		/// <param name="parseHashKey">A hash used to uniquely identify the parse operation.</param>
		/// <returns><c>true</c> if a request is pending; otherwise, <c>false</c>.</returns>
		/// <remarks>Use the <see cref="SemanticParserServiceRequest.GetParseHashKey"/> method to generate a suitable hash.</remarks>
		public static bool HasPendingRequest(string parseHashKey) {
			// Handle thread synchronization
			lock (parseQueue) {
				// Only queued requests are checked, so a key currently being parsed is not
				// reported as pending.
				for (int i = 0; i < parseQueue.Count; i++) {
					if (((SemanticParserServiceRequest)parseQueue[i]).ParseHashKey == parseHashKey)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Gets a value indicating whether the parser is busy.
		/// </summary>
		public static bool IsBusy {
			get {
				// Handle thread synchronization
				lock (parseQueue) {
					// True for the whole of ParseCore, including synchronous parses while the
					// service is disabled.
					return currentParseHashKey != null;
				}
			}
		}
		
		/// <summary>
		/// Gets a value indicating whether the service is running.
		/// </summary>
		/// <value><c>true</c> if the service is running; otherwise, <c>false</c>.</value>
		public static bool IsRunning {
			get {
				return SemanticParserService.enabled;
			}
		}
		
		/// <summary>
		/// Enqueues a specified semantic parse request.
		/// </summary>
		/// <param name="request">A <see cref="SemanticParserServiceRequest"/> describing the context of the required semantic parse.</param>
		public static void Parse(SemanticParserServiceRequest request) {
			SemanticParserService.Enqueue(request);
		}
		
		/// <summary>
		/// Gets the number of pending requests.
		/// </summary>
		public static int PendingRequestCount {
			get {
				// Handle thread synchronization
				lock (parseQueue) {
					return parseQueue.Count;
				}
			}
		}
		
		/// <summary>
		/// Removes all pending semantic parse requests that match the specified parse hash.
		/// </summary>
		/// <param name="parseHashKey">A hash used to uniquely identify the parse operation.</param>
		/// <returns>The number of pending requests that were removed.</returns>
		/// <remarks>Use the <see cref="SemanticParserServiceRequest.GetParseHashKey"/> method to generate a suitable hash.</remarks>
		public static int RemovePendingRequests(string parseHashKey) {
			// Handle thread synchronization
			lock (parseQueue) {
				int result = 0;
				// Iterating backwards keeps RemoveAt from skipping entries.
				for (int i = parseQueue.Count - 1; i >= 0; i--) {
					if (((SemanticParserServiceRequest)parseQueue[i]).ParseHashKey == parseHashKey) {
						parseQueue.RemoveAt(i);
						result ++;
					}
				}
				return result;
			}
		}
		
		/// <summary>
		/// Initializes the <see cref="SemanticParserService"/> instance.
		/// </summary>
		public static void Start() {
			SemanticParserService.Enabled = true;
		}
		
		/// <summary>
		/// Stops the <see cref="SemanticParserService"/> instance.
		/// </summary>
		public static void Stop() {
			SemanticParserService.Enabled = false;
		}

		/// <summary>
		/// Waits for the specified semantic parse request to complete.
		/// </summary>
		/// <param name="parseHashKey">A hash used to uniquely identify the parse operation.</param>
		/// <remarks>Use the <see cref="SemanticParserServiceRequest.GetParseHashKey"/> method to generate a suitable hash.  This method uses a default maximum wait time of 250ms.</remarks>
		public static void WaitForParse(string parseHashKey) {
			SemanticParserService.WaitForParse(parseHashKey, 250);
		}
		
		/// <summary>
		/// Waits for the specified semantic parse request to complete.
		/// </summary>
		/// <param name="parseHashKey">A hash used to uniquely identify the parse operation.</param>
		/// <param name="maximumWaitTime">The maximum amount of time in milliseconds to wait for the parse to complete.</param>
		/// <remarks>Use the <see cref="SemanticParserServiceRequest.GetParseHashKey"/> method to generate a suitable hash.</remarks>
		public static void WaitForParse(string parseHashKey, int maximumWaitTime) {
			bool isInParseQueue = false;
			bool isPending = false;

			// Handle thread synchronization
			lock (parseQueue) {
				// Handle scenario where parse is current
				if (currentParseHashKey == parseHashKey) {
					// A key that is being parsed now only needs a wait, not a wake-up.
					isInParseQueue = true;
				}
				else {
					// Look for parse in queue
					for (int i = 0; i < parseQueue.Count; i++) {
						if (((SemanticParserServiceRequest)parseQueue[i]).ParseHashKey == parseHashKey) {
							isInParseQueue = true;
							isPending = true;
							break;
						}
					}
				}
			}

			// Returns immediately when the key is neither current nor queued.
			if (isInParseQueue) {
				if (isPending) {
					// Handle thread synchronization
					lock (parseQueue)
						lastParseDateTime = DateTime.MinValue;

					// Handle thread synchronization
					lock (parserThreadSync)
						Monitor.Pulse(parserThreadSync);
				}

				// Handle thread synchronization
				lock (mainThreadSync) {
					// Any completed parse ends the wait, not only the requested one. Nothing shows
					// whether the parse finished or the wait timed out.
					Monitor.Wait(mainThreadSync, maximumWaitTime);
				}
			}
		}
	}
}
