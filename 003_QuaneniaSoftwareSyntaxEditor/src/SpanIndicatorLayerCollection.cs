using System;
using System.Collections;


namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents a collection of <see cref="SpanIndicatorLayer"/> instances.
	/// </summary>
	public class SpanIndicatorLayerCollection : ICollection {

		#region SpanIndicatorLayerComparer Class

		/// <summary>
		/// A comparer class used to keep the collection sorted by display priority.
		/// </summary>
		private class SpanIndicatorLayerComparer : IComparer {
			/// <summary>
			/// Null or non-layer items sort before layers, and among layers the lower
			/// DisplayPriority comes first.
			/// </summary>
			public int Compare(object x, object y) {
				SpanIndicatorLayer x1 = x as SpanIndicatorLayer;
				SpanIndicatorLayer y1 = y as SpanIndicatorLayer;

				if (x1 != null) {
					if (y1 != null)
						return x1.DisplayPriority.CompareTo(y1.DisplayPriority);
					else
						return 1;
				}
				else if (y1 != null) {
					return -1;
				}

				return 0;
			}
		}

        #endregion
        
        private Document	  document;	// Document
		private System.Collections.ArrayList list;		// ArrayList

		internal SpanIndicatorLayerCollection(Document document) {
			this.document = document;
			this.list     = new System.Collections.ArrayList();
		}
        
        /// <summary>
        /// This checks every layer on each call; it is true as soon as any layer holds a
        /// font-changing indicator.
        /// </summary>
        internal bool HasFontChange {
            get {
                foreach (SpanIndicatorLayer layer in this) {
                    if (layer.HasFontChange) return true;
                }

                return false;
            }
        }

		/// <summary>
		/// Adds a value to the <see cref="SpanIndicatorLayerCollection"/>.
		/// </summary>
		/// <param name="layer">A <see cref="SpanIndicatorLayer"/> instance.</param>
		/// <returns>The index of the <see cref="SpanIndicatorLayer"/> added to the collection.</returns>
		public int Add(SpanIndicatorLayer layer) {
			// A layer belongs to one document at a time, so an already bound layer is rejected
			// before the duplicate check.
			if (layer.IsBound) throw new ArgumentException("The layer is already bound to a document.  Please either remove it from its existing binding or create a new layer.");
            // Re-adding the same instance is prevented by the IsBound check above, so this guard
            // rarely changes the outcome; it still returns the current index.
            if (!list.Contains(layer)) {
				lock (layer.SyncRoot) {
                    list.Add(layer);
					layer.SetDocument(document);
                    // Keep list sorted using a comparer
                    list.Sort(new SpanIndicatorLayerComparer()); 
				}
			}

			return list.IndexOf(layer);
		}

		/// <summary>
		/// Adds a disappearing <see cref="SpanIndicator"/> to the specific range, causing the indicator to fade away after
		/// a specified time interval.
		/// </summary>
		/// <param name="milliseconds">The length of time in milliseconds that the indicator should be shown.</param>
		/// <param name="textRange">A <see cref="TextRange"/> instance.</param>
		public void AddDisappearingSpanIndicator(int milliseconds, TextRange textRange) {
			AddDisappearingSpanIndicator(new DisappearingSpanIndicator(milliseconds), textRange);
		}

		/// <summary>
		/// Adds a disappearing <see cref="SpanIndicator"/> to the specific range, causing the indicator to fade away after
		/// a specified time interval.
		/// </summary>
		/// <param name="indicator">A <see cref="DisappearingSpanIndicator"/> instance.</param>
		/// <param name="textRange">A <see cref="TextRange"/> instance.</param>
		public void AddDisappearingSpanIndicator(DisappearingSpanIndicator indicator, TextRange textRange) {
			// The disappearing layer is created on first use with its fixed key and priority.
			SpanIndicatorLayer layer = this[SpanIndicatorLayer.DisappearingKey];
			if (layer == null) {
				layer = new SpanIndicatorLayer(SpanIndicatorLayer.DisappearingKey, SpanIndicatorLayer.DisappearingDisplayPriority);
				Add(layer);
			}

			lock (layer.SyncRoot) {
				// Only one disappearing indicator exists at a time; any earlier one is removed
				// first.
				if (layer.Count > 0) layer.Clear();
				layer.Add(indicator, textRange);
			}
		}

        /// <summary>
        /// Removes all objects from the <see cref="SpanIndicatorLayerCollection"/>.
        /// </summary>
        public void Clear() {
            // This walks backwards because Remove shrinks the list.
            for (int i = this.Count - 1; i >= 0; i--) this.Remove(this[i]);
        }

		/// <summary>
		/// Determines whether the collection contains a layer with the specified key.
		/// </summary>
		/// <param name="key">The string key used to identify the <see cref="SpanIndicatorLayer"/>.</param>
		/// <returns><b>true</b> if the collection contains a layer with the specified key; otherwise, <b>false</b>.</returns>
		public bool Contains(string key) {
			return (IndexOf(key) != -1);
		}

        /// <summary>
        /// Copies the values of the <see cref="SpanIndicatorLayerCollection"/> to a <see cref="Array"/>, starting at a 
        /// particular <see cref="Array"/> index.
        /// </summary>
        /// <param name="array">The one-dimensional <see cref="Array"/> that is the destination of the values copied from 
        /// <see cref="SpanIndicatorLayerCollection"/>.  The <b>Array</b> must have zero-based indexing.</param>
        /// <param name="index">The zero-based index in array at which copying begins.</param>
        public void CopyTo(Array array, int index) {
            this.list.CopyTo(array, index);
        }

        /// <summary>
        /// Gets the number of <see cref="SpanIndicatorLayer"/> instances contained in the <see cref="SpanIndicatorLayerCollection"/>.
        /// </summary>
        public int Count {
            get { return this.list.Count; }
        }

        /// <summary>
        /// Returns an enumerator that can be used to iterate through the collection.
        /// </summary>
        /// <returns>An enumerator to iterate over the collection.</returns>
        public virtual IEnumerator GetEnumerator() {
            return this.list.GetEnumerator();
        }

		/// <summary>
		/// Returns all indicator objects that are at the specific text range.
		/// </summary>
		/// <param name="textRange">A <see cref="TextRange"/> instance.</param>
		/// <param name="onlyVisible">Whether only indicator layers that are visible should be included.</param>
		/// <returns>An array of all indicator objects at the specified text range.</returns>
		public SpanIndicator[] GetIndicatorsForTextRange(TextRange textRange, bool onlyVisible) {
			ArrayList list = new ArrayList();
			foreach (SpanIndicatorLayer layer in this) {
				// Layers are visited in ascending priority, so results are grouped by layer in
				// that order, each group sorted by offset.
				if ((!onlyVisible) || (layer.Visible))
					list.AddRange(layer.GetIndicatorsForTextRange(textRange));
			}

			SpanIndicator[] result = new SpanIndicator[list.Count];
			list.CopyTo(result);

			return result;
		}

		/// <summary>
		/// Returns the index of the specified <see cref="SpanIndicatorLayer"/>.
		/// </summary>
		/// <param name="key">The string key used to identify the <see cref="SpanIndicatorLayer"/>.</param>
		/// <returns>The index of the specified <see cref="SpanIndicatorLayer"/>.</returns>
		/// <exception cref="ArgumentException"><paramref name="key"/> is a null reference.</exception>
		public int IndexOf(string key) {
			for (int i = 0; i < this.list.Count; i++) {
				// The first layer whose key matches wins; keys are compared by string equality.
				if (this[i].Key == key) return i;
			}

			return -1;
		}

        /// <summary>
        /// Gets a value indicating whether access to the <see cref="SpanIndicatorLayerCollection"/> is synchronized (thread safe).
        /// </summary>
        bool ICollection.IsSynchronized {
            get { return this.list.IsSynchronized; }
        }

        /// <summary>
        /// Removes the specified <see cref="SpanIndicatorLayer"/> from the collection.
        /// </summary>
        /// <param name="layer">The <see cref="SpanIndicatorLayer"/> instance to remove.</param>
        public void Remove(SpanIndicatorLayer layer) {
			// The layer is cleared while it is still bound, because Clear needs the document to
			// unhook lines and raise events; it is unbound afterwards.
			lock (layer.SyncRoot) {
				layer.Clear();
				layer.SetDocument(null);
			}
            list.Remove(layer);
        }

        /// <summary>
        /// Gets an object that can be used to synchronize access to the <see cref="SpanIndicatorLayerCollection"/>.
        /// </summary>
        public object SyncRoot {
            get { return this.list.SyncRoot; }
        }
    
        /// <summary>
        /// Gets the <see cref="SpanIndicatorLayer"/> instance at the specified index in the <see cref="SpanIndicatorLayerCollection"/>.
        /// </summary>
        /// <param name="index">The zero-based index of the <see cref="SpanIndicatorLayer"/> to get.</param>
        /// <value>The <see cref="SpanIndicatorLayer"/> instance at the specified index.</value>
		public SpanIndicatorLayer this[int index] {
			get { return (SpanIndicatorLayer)this.list[index]; }
		}

		/// <summary>
		/// Gets the <see cref="SpanIndicatorLayer"/> instance for the specified key.
		/// </summary>
		/// <param name="key">The string key used to identify the <see cref="SpanIndicatorLayer"/>.</param>
		/// <value>The <see cref="SpanIndicatorLayer"/> instance for the specified key.</value>
		public SpanIndicatorLayer this[string key] {
			get {
				// Don't allow invalid key to be used
				int index = IndexOf(key);
				if (index != -1) return this[index];
				return null;
			}
		}

	}
}
