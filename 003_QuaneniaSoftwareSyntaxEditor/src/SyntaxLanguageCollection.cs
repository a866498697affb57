using System;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a collection of <see cref="SyntaxLanguage"/> objects.
	/// </summary>
	public class SyntaxLanguageCollection : KeyedLogicalTreeNodeCollection {

		/// <summary>
		/// Initializes a new instance of the <see cref="SyntaxLanguageCollection"/> class.
		/// </summary>
		public SyntaxLanguageCollection() : this(null) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SyntaxLanguageCollection"/> class.
		/// </summary>
		/// <param name="owner">The owner <see cref="ILogicalTreeNode"/>.</param>
		public SyntaxLanguageCollection(ILogicalTreeNode owner) : base(owner) {
		}

		/// <summary>
		/// Adds a new object to the collection.
		/// </summary>
		/// <param name="language">The object to add to the collection.</param>
		/// <returns>The index of the added item.</returns>
		internal int Add(SyntaxLanguage language) {
			// Internal, so only this library fills the collection, for example when child
			// languages are rebuilt.
			return base.AddCore(language);
		}

		/// <summary>
		/// Removes all objects from the collection.
		/// </summary>
		internal void Clear() {
			base.ClearCore();
		}

		#region Overrides

		/// <summary>
		/// Gets whether duplicate keys are to be allowed within the collection.
		/// </summary>
		/// <value><see langword="true"/> if duplicate keys are to be allowed; otherwise, <see langword="false"/>.</value>
		public override bool AllowDuplicateKeys {
			// Returns true, so languages with the same key can coexist; the string indexer then
			// returns the first match.
			get { return true; }
		}

		#endregion

		/// <summary>
		/// Gets the owner language of the collection.
		/// </summary>
		/// <value>The owner language of the collection.</value>
		public SyntaxLanguage Language {
			get {
				// Null for collections built without an owner, such as the one
				// GetLanguageCollection returns.
				return this.OwnerCore as SyntaxLanguage;
			}
		}

		/// <summary>
		/// Gets the <see cref="SyntaxLanguage"/> at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index.</param>
		/// <returns>A <see cref="SyntaxLanguage"/> instance if the index is valid; otherwise, <see langword="null"/>.</returns>
		public SyntaxLanguage this[int index] {
			get {
				return (SyntaxLanguage)this.InnerList[index];
			}
		}

		/// <summary>
		/// Gets the <see cref="SyntaxLanguage"/> with the specified key.
		/// </summary>
		/// <param name="key">The unique key for the <see cref="SyntaxLanguage"/> to retrieve.</param>
		/// <returns>A <see cref="SyntaxLanguage"/> instance with the specified key, if found; otherwise, <see langword="null"/>.</returns>
		public SyntaxLanguage this[string key] {
			get {
				int index = this.IndexOf(key);
				// A key that is not found gives null rather than an exception.
				if (index != -1)
					return this[index];
				return null;
			}
		}

		/// <summary>
		/// Returns a <see cref="String"/> that represents the current <see cref="object"/>.
		/// </summary>
		/// <returns>
		/// A <see cref="String"/> that represents the current <see cref="object"/>.
		/// </returns>
		public override string ToString() {
			string result = string.Empty;
			foreach (SyntaxLanguage item in this) {
				// Keys are joined with ", " inside braces; two languages "A" and "B" give "{A,
				// B}", and an empty collection gives "{}".
				if (result.Length > 0) result += ", ";
				result += item.Key;
			}
			return "{" + result + "}";
		}

	}
}
