// Stands in for the vendor library's QuaneniaSoftware.Drawing.Range (written from its callers in the syntax-editor control).
using System;

namespace QuaneniaSoftware.Drawing {

	/// <summary>
	/// A range of integers from <see cref="Min"/> to <see cref="Max"/>.
	/// </summary>
	public class Range {

		private int min;
		private int max;

		public Range(int min, int max) {
			this.min = min;
			this.max = max;
		}

		/// <summary>
		/// Gets a new empty range (0, 0).
		/// </summary>
		public static Range Empty {
			get { return new Range(0, 0); }
		}

		public int Min {
			get { return this.min; }
			set { this.min = value; }
		}

		public int Max {
			get { return this.max; }
			set { this.max = value; }
		}

		public int Length {
			get { return this.max - this.min; }
		}

		/// <summary>
		/// Swaps <see cref="Min"/> and <see cref="Max"/> when <see cref="Min"/> is the greater.
		/// </summary>
		public void Normalize() {
			if (this.min > this.max) {
				int swap = this.min;
				this.min = this.max;
				this.max = swap;
			}
		}

		public override bool Equals(object obj) {
			Range range = obj as Range;
			return (range != null) && (range.min == this.min) && (range.max == this.max);
		}

		public override int GetHashCode() {
			return this.min ^ (this.max << 16);
		}

		public static bool operator ==(Range left, Range right) {
			if (ReferenceEquals(left, null))
				return ReferenceEquals(right, null);
			return left.Equals(right);
		}

		public static bool operator !=(Range left, Range right) {
			return !(left == right);
		}

		public override string ToString() {
			return "Range{" + this.min + "-" + this.max + "}";
		}

	}

}
