// Stands in for the vendor library's QuaneniaSoftware.ComponentModel.DisposableObject (written from its callers in the syntax-editor control).
using System;

namespace QuaneniaSoftware.ComponentModel {

	/// <summary>
	/// A base class for objects that release resources through <see cref="IDisposable"/>.
	/// </summary>
	public abstract class DisposableObject : IDisposable {

		private bool isDisposed;

		/// <summary>
		/// Occurs when the object is disposed.
		/// </summary>
		public event EventHandler Disposed;

		~DisposableObject() {
			this.Dispose(false);
		}

		public void Dispose() {
			if (this.isDisposed)
				return;
			this.Dispose(true);
			this.isDisposed = true;
			GC.SuppressFinalize(this);
			if (this.Disposed != null)
				this.Disposed(this, EventArgs.Empty);
		}

		protected virtual void Dispose(bool disposing) {}

		public bool IsDisposed {
			get { return this.isDisposed; }
		}

	}

}
