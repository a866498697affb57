// Stands in for the vendor library's QuaneniaSoftware.WinUICore renderer registry (written from its callers in the syntax-editor control).
using System;
using System.Collections;
using System.Collections.Generic;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.WinUICore {

	/// <summary>
	/// A renderer that draws UI elements and tells when its properties change.
	/// </summary>
	public interface IUIRenderer {
		event EventHandler PropertyChanged;
	}

	/// <summary>
	/// Creates the global renderer of one renderer type.
	/// </summary>
	public interface IUIRendererFactory {
		IUIRenderer CreateRenderer();
	}

	/// <summary>
	/// Holds the global renderer of each renderer type, created on first use by the registered factory and
	/// shared by all controls that use that type.
	/// </summary>
	public static class UIRendererManager {

		private static readonly Dictionary<Type, RendererData> rendererData = new Dictionary<Type, RendererData>();

		/// <summary>
		/// The global renderer of one type and the listeners that follow its property changes.
		/// </summary>
		public class RendererData {

			private IUIRendererFactory factory;
			private IUIRenderer renderer;
			private int usageCount;
			private readonly List<WeakReference> listeners = new List<WeakReference>();

			internal RendererData(IUIRendererFactory factory) {
				this.factory = factory;
			}

			/// <summary>
			/// Gets or sets the global renderer; it is created by the factory when first asked for.
			/// </summary>
			public IUIRenderer Renderer {
				get {
					if ((this.renderer == null) && (this.factory != null)) {
						this.renderer = this.factory.CreateRenderer();
						this.renderer.PropertyChanged += this.renderer_PropertyChanged;
					}
					return this.renderer;
				}
				set {
					if (this.renderer != null)
						this.renderer.PropertyChanged -= this.renderer_PropertyChanged;
					this.renderer = value;
					if (this.renderer != null)
						this.renderer.PropertyChanged += this.renderer_PropertyChanged;
					this.renderer_PropertyChanged(this.renderer, EventArgs.Empty);
				}
			}

			internal int UsageCount {
				get { return this.usageCount; }
				set { this.usageCount = value; }
			}

			internal IUIRendererFactory Factory {
				get { return this.factory; }
				set { this.factory = value; }
			}

			public void AddRendererPropertyChangedListener(IWeakEventListener listener) {
				this.listeners.Add(new WeakReference(listener));
			}

			public void RemoveRendererPropertyChangedListener(IWeakEventListener listener) {
				this.listeners.RemoveAll(reference => (!reference.IsAlive) || (reference.Target == listener));
			}

			private void renderer_PropertyChanged(object sender, EventArgs e) {
				foreach (WeakReference reference in this.listeners.ToArray()) {
					IWeakEventListener listener = reference.Target as IWeakEventListener;
					if (listener != null)
						listener.ReceiveWeakEvent(typeof(RendererData), sender, e);
				}
				this.listeners.RemoveAll(reference => !reference.IsAlive);
			}

		}

		public static RendererData GetRendererData(Type rendererType) {
			lock (rendererData) {
				RendererData data;
				rendererData.TryGetValue(rendererType, out data);
				return data;
			}
		}

		/// <summary>
		/// Registers a use of a renderer type, with the factory that makes its global renderer.
		/// </summary>
		public static void IncrementUsageCount(Type rendererType, IUIRendererFactory factory) {
			lock (rendererData) {
				RendererData data;
				if (!rendererData.TryGetValue(rendererType, out data)) {
					data = new RendererData(factory);
					rendererData.Add(rendererType, data);
				}
				else if (data.Factory == null)
					data.Factory = factory;
				data.UsageCount++;
			}
		}

		/// <summary>
		/// Ends a use of a renderer type; the last one drops the global renderer.
		/// </summary>
		public static void DecrementUsageCount(Type rendererType) {
			lock (rendererData) {
				RendererData data;
				if (!rendererData.TryGetValue(rendererType, out data))
					return;
				data.UsageCount--;
				if (data.UsageCount <= 0) {
					IDisposable disposable = data.Renderer as IDisposable;
					rendererData.Remove(rendererType);
					if (disposable != null)
						disposable.Dispose();
				}
			}
		}

	}

}
