using System;
using System.Collections;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// A captured group of a find match ("&amp;" is the whole match).
	/// </summary>
	public class FindReplaceGroup {

		private string name;
		private int offset;
		private int length;
		private string text;

		public FindReplaceGroup(string name, int offset, int length, string text) {
			this.name = name;
			this.offset = offset;
			this.length = length;
			this.text = text;
		}

		public string Name {
			get { return this.name; }
		}

		public int Offset {
			get { return this.offset; }
		}

		public int Length {
			get { return this.length; }
		}

		public string Text {
			get { return this.text; }
		}

	}

	/// <summary>
	/// The captured groups of a find match.
	/// </summary>
	public class FindReplaceGroupCollection : CollectionBase {

		public int Add(FindReplaceGroup group) {
			return this.List.Add(group);
		}

		public FindReplaceGroup this[int index] {
			get { return (FindReplaceGroup)this.List[index]; }
		}

		/// <summary>
		/// Gets the group with the name, or null.
		/// </summary>
		public FindReplaceGroup this[string name] {
			get {
				foreach (FindReplaceGroup group in this.InnerList) {
					if (group.Name == name)
						return group;
				}
				return null;
			}
		}

	}

}
