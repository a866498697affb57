using System.Collections;

namespace QuaneniaSoftware.SyntaxEditor.ParserGenerator
{
	/// <summary>
	/// Represents a list of AstNodeTemplate items.
	/// </summary>
	internal class AstNodeTemplateList: ArrayList
	{

		// Fields
		internal bool		Generate = true;
		internal string	Namespace = "QuaneniaSoftware.SyntaxEditor.Addons";
		internal string	NodeTypeEnumTypeName;
		internal bool		VisitorPatternSupported;

		#region Indexer

		/// <summary>
		/// Gets the item at the specified name.
		/// </summary>
		internal AstNodeTemplate this[string name]
		{
			get
			{
				// The lookup is a linear scan by Name and returns null when no item matches; if
				// names repeat, the first match wins.
				int index = IndexOf(name);
				if (index != -1)
					return (AstNodeTemplate)this[index];
				else
					return null;
			}
		}
		#endregion

		#region Methods

		/// <summary>
		/// Returns a value indicating whether the list contains a node with the specified name.
		/// </summary>
		/// <param name="name">The name to check for.</param>
		/// <returns>True if the string was found; otherwise false.</returns>
		internal virtual bool Contains(string name)
		{
			return IndexOf(name) != -1;
		}

		/// <summary>
		/// Returns a zero-based index at which the specified name exists within elements.
		/// </summary>
		/// <param name="name">The value to search for</param>
		/// <returns>A zero-based index if successful; otherwise -1 if the value could not be found.</returns>
		internal int IndexOf(string name)
		{
			for (int i = 0; i < this.Count; i++)
			{
				// Name comparison is exact and case-sensitive.
				if (((AstNodeTemplate)this[i]).Name == name)
					return i;
			}
			
			// Couldn't find specified value
			return -1;
		}
		#endregion
	}
}
