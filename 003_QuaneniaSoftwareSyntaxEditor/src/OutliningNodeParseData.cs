using System;
using System.Diagnostics.CodeAnalysis;


namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents default <see cref="IOutliningNodeParseData"/> implementation.
	/// </summary>
	/// <remarks>
	/// This class is meant to be inherited and overridden, especially to implement custom functionality to hash when there is an object reference match.
	/// </remarks>
	public class OutliningNodeParseData : IOutliningNodeParseData {

		private bool	isLanguageTransition;
		private string	key;
		private bool	indicatorVisible = true;



		/// <summary>
		/// Creates a new OutliningNodeParseData instance.
		/// </summary>
		/// <param name="key">The unique key for the node.</param>
		/// <param name="isLanguageTransition">A value indicating if the node represents a language transition.</param>
		public OutliningNodeParseData(string key, bool isLanguageTransition) {
			// Equality depends only on Key, so two parse data objects with the same key match even
			// when their other settings differ.
			this.key = key;
			this.isLanguageTransition = isLanguageTransition;
		}
		
		/// <summary>
		/// Determines whether the specified <see langword="Object"/> is equal to the current instance.
		/// </summary>
		/// <param name="obj">The <see cref="Object"/> to compare with the current instance.</param>
		public override bool Equals(object obj) {
			if ((obj == null) || (!(obj is OutliningNodeParseData)))
				return false;

			OutliningNodeParseData castObj = (OutliningNodeParseData)obj;
			return (this.Key == castObj.Key);
		}

		/// <summary>
		/// Serves as a hash function for a particular type.
		/// </summary>
		[SuppressMessage("Microsoft.Usage", "CA1303")]
		public override int GetHashCode() {
			// The hash is based on the key, matching Equals, so equal instances share a hash code.
			return (this.key == null ? 0 : this.key.GetHashCode());
		}

		/// <summary>
		/// Gets or sets a value indicating if the outlining indicator is visible in the UI.
		/// </summary>
		public bool IndicatorVisible {
			get { return this.indicatorVisible; }
			set { this.indicatorVisible = value; }
		}

		/// <summary>
		/// Gets a value indicating if the node represents a language transition.
		/// </summary>
		public bool IsLanguageTransition {
			get { return this.isLanguageTransition; }
		}

		/// <summary>
		/// Gets a unique key for the node.
		/// </summary>
		public string Key {
			get { return this.key; }
		}

		/// <summary>
		/// Returns a <see cref="String"/> representation of the current instance.
		/// </summary>
		public override string ToString() {
			return this.Key;
		}

	}
}
