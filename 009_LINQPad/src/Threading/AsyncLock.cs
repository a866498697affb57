/*
 * Provides a FIFO async lock with Monitor-style Wait and Pulse. EnterAsync queues a top-level
 * token in _lockQ and returns a task that completes once the token is at the head. Disposing that
 * token removes it and completes the next head's task. WaitAsync gives up the lock and waits until
 * Pulse or PulseAll sets the token's gate, then queues the token again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using LINQPad.Internal;

namespace LINQPad.Threading {
	/// <summary>
	/// Simulate <see cref="Monitor"/> functionality, but using async-await.
	/// Guaranteed entering into critical section is in FIFO sequence.
	/// </summary>
	internal class AsyncLock {
		/// <summary>
		/// This lock's slot in the logical call context, so the held token flows across
		/// awaits and separate locks never share a slot.
		/// </summary>
		readonly AsyncLocal<LockToken> _current = new AsyncLocal<LockToken>();

		/// <summary>
		/// The head token owns the lock and the rest wait in entry order; it is only read or
		/// changed under lock(_lockQ).
		/// </summary>
		readonly List<LockToken> _lockQ = new List<LockToken>();
		readonly ConcurrentQueue<LockToken> _waiters = new ConcurrentQueue<LockToken>();

		[Serializable]
		class LockToken : IDisposable, ISerializable {
			/// <summary>
			/// Only a top-level token releases the lock and clears the context slot on Dispose, so
			/// nested tokens can be disposed freely.
			/// </summary>
			readonly bool _shouldRelease;
			public readonly AsyncLock AsyncLock;

			public bool IsDisposed { get; private set; }

			public readonly ManualResetEventSlim PulseGate = new ManualResetEventSlim();
			public TaskCompletionSource<IDisposable> CompletionSource = new TaskCompletionSource<IDisposable>();

			/// <summary>
			/// A deserialized token starts disposed, so its Dispose returns early and never touches
			/// a lock.
			/// </summary>
			LockToken(SerializationInfo info, StreamingContext context) {
				IsDisposed = true;
			}

			void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {}

			//Lock release: is top lock?
			internal LockToken(AsyncLock asyncLock, bool topLevel) {
				AsyncLock = asyncLock;
				_shouldRelease = topLevel;
			}

			public void Dispose() {
				if (IsDisposed)
					return;
				IsDisposed = true;
				if (_shouldRelease) {
					AsyncLock.Release(this);
					AsyncLock._current.Value = null;
				}
			}
		}

		public bool HaveLock => _current.Value is LockToken token && token.AsyncLock == this;

		public Task<IDisposable> EnterAsync() {
			var token = _current.Value;
			// The flow already holds a token, so this nested entry completes at once and its
			// disposal releases nothing.
			if (token != null)
				return Task.FromResult((IDisposable)new LockToken(this, false));

			token = new LockToken(this, true);
			// Add to queue
			EnqueueToken(token);

			// EnterAsync is not an async method, so this assignment stays visible to the caller
			// after it returns.
			_current.Value = token;
			return token.CompletionSource.Task;
		}

		void EnqueueToken(LockToken token) {
			lock (_lockQ) {
				_lockQ.Add(token);
				if (_lockQ.Count == 1)
					token.CompletionSource.TrySetResult(token);
			}
		}

		void Release(LockToken token) {
			lock (_lockQ) {
				// E.g. with _lockQ = [A, B], disposing A removes it, and B, now first, gets its
				// task completed.
				bool isFirst = _lockQ[0] == token;
				// Remove token from queue
				if (_lockQ.Remove(token) && isFirst && _lockQ.Count > 0)
					_lockQ[0].CompletionSource.TrySetResult(_lockQ[0]);
			}
		}

		public async Task WaitAsync() {
			var token = GetLockTokenAndValidate("Wait");

			lock (_lockQ) {
				//Preapare for pulse
				token.PulseGate.Reset();

				//Add to waiters queue
				_waiters.Enqueue(token);

				//Release lock
				Release(token);
			}
			//Wait.
			await token.PulseGate.WaitHandle.ToTask();

			//Restore lock
			token.CompletionSource = new TaskCompletionSource<IDisposable>();
			// The token rejoins at the tail with a fresh task, so it waits behind any tokens
			// queued while it was parked.
			EnqueueToken(token);
			await token.CompletionSource.Task;
		}

		public void Pulse() {
			var token = GetLockTokenAndValidate("Pulse");

			if (_waiters.TryDequeue(out var tok))
				tok.PulseGate.Set();

		}

		public void PulseAll() {
			GetLockTokenAndValidate("PulseAll");

			while (_waiters.Any()) {
				if (_waiters.TryDequeue(out var tok))
					tok.PulseGate.Set();
			}
		}

		LockToken GetLockTokenAndValidate(string operationName) {
			var token = _current.Value;
			if (token == null)
				throw new InvalidOperationException("Cannot " + operationName + " outside lock");
			if (token.IsDisposed)
				throw new ObjectDisposedException("Cannot " + operationName + " - LockToken Disposed");
			if (token.AsyncLock != this)
				throw new InvalidOperationException("Cannot " + operationName + " - incompatible lock");

			// A token that has left the queue during WaitAsync no longer holds the lock.
			lock (_lockQ)
				if (_lockQ.IndexOf(token) == -1)
					throw new InvalidOperationException("Cannot " + operationName + " - lock queue invalid");
			return token;
		}

	}
}
