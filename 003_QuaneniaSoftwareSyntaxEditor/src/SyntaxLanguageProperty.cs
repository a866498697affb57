using System;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a key/value pair stored along with a <see cref="SyntaxLanguage"/> object.
	/// </summary>
	public class SyntaxLanguageProperty : LogicalTreeNodeBase, IKeyedLogicalTreeNode {
		private string	key;
		private string	propertyValue;

		/// <summary>
		/// Initializes a new instance of the <see cref="SyntaxLanguageProperty"/> class.
		/// </summary>
		/// <param name="key">The key string.</param>
		/// <param name="value">The value string.</param>
		public SyntaxLanguageProperty(string key, string value) {
			// Neither value is checked; a null key can only be found by looking up null.
			this.key = key;
			this.propertyValue = value;
		}

		/// <summary>
		/// Gets the key.
		/// </summary>
		/// <value>The key.</value>
		public string Key {
			get {
				return key;
			}
		}

		/// <summary>
		/// Returns a <see cref="String"/> that represents the current <see cref="object"/>.
		/// </summary>
		/// <returns>A <see cref="String"/> that represents the current <see cref="object"/>.</returns>
		public override string ToString() {
			return "SyntaxLanguageProperty{" +
				string.Format("Key='{0}', Value='{1}'", this.key, this.propertyValue) +
				"}";
		}

		/// <summary>
		/// Gets or sets the value string.
		/// </summary>
		/// <value>The value string.</value>
		public string Value {
			get {
				return propertyValue;
			}
			set {
				propertyValue = value;
			}
		}
	}
}
