using System;
using System.Collections.Generic;
using System.Text;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// A node of the tree that <see cref="RegexParser"/> makes from a pattern and <see cref="RegexCompiler"/> compiles.
	/// </summary>
	public class RegexNode {

		private int nodeType;
		private string stringData;
		private CaseSensitivity caseSensitivity = CaseSensitivity.Sensitive;
		private List<RegexNode> children;
		private int minimum;
		private int maximum;

		public RegexNode(int nodeType) {
			this.nodeType = nodeType;
		}

		public RegexNode(int nodeType, string stringData) : this(nodeType) {
			this.stringData = stringData;
		}

		public RegexNode(int nodeType, string stringData, CaseSensitivity caseSensitivity) : this(nodeType, stringData) {
			this.caseSensitivity = caseSensitivity;
		}

		public RegexNode(int nodeType, char ch, CaseSensitivity caseSensitivity) : this(nodeType, ch.ToString(), caseSensitivity) {}

		/// <summary>
		/// Creates a node with one child (a group or a look-around).
		/// </summary>
		public RegexNode(int nodeType, RegexNode child) : this(nodeType) {
			this.Children.Add(child);
		}

		/// <summary>
		/// Creates a character class node.
		/// </summary>
		public RegexNode(CharClass charClass, bool isNegated) : this(RegexNodeType.CharacterClass) {
			bool negated = charClass.IsNegated;
			charClass.IsNegated = (negated != isNegated);
			this.stringData = charClass.ToLookupString();
			charClass.IsNegated = negated;
		}

		public int NodeType {
			get { return this.nodeType; }
		}

		public string StringData {
			get { return this.stringData; }
		}

		public CaseSensitivity CaseSensitivity {
			get { return this.caseSensitivity; }
		}

		public List<RegexNode> Children {
			get {
				if (this.children == null)
					this.children = new List<RegexNode>();
				return this.children;
			}
		}

		public bool HasChildren {
			get { return (this.children != null) && (this.children.Count > 0); }
		}

		/// <summary>
		/// Gets or sets the least repeat count of a loop (the compiler keeps a capture index here for groups).
		/// </summary>
		public int Minimum {
			get { return this.minimum; }
			set { this.minimum = value; }
		}

		public int Maximum {
			get { return this.maximum; }
			set { this.maximum = value; }
		}

		/// <summary>
		/// Returns a loop node that repeats this node from <paramref name="minimum"/> to <paramref name="maximum"/> times.
		/// </summary>
		public RegexNode Quantify(int minimum, int maximum) {
			if ((minimum == 1) && (maximum == 1))
				return this;
			RegexNode loop = new RegexNode(RegexNodeType.Loop, this);
			loop.minimum = minimum;
			loop.maximum = maximum;
			return loop;
		}

		/// <summary>
		/// Simplifies the tree: single-child concatenations and alternations, and plain groups, are replaced by their child;
		/// comments are dropped.
		/// </summary>
		public RegexNode Reduce() {
			if (this.children != null) {
				for (int index = this.children.Count - 1; index >= 0; index--) {
					RegexNode child = this.children[index].Reduce();
					if ((child.nodeType == RegexNodeType.Comment) && (this.nodeType == RegexNodeType.Concatenation))
						this.children.RemoveAt(index);
					else
						this.children[index] = child;
				}
			}
			switch (this.nodeType) {
				case RegexNodeType.Concatenation:
				case RegexNodeType.Alternation:
				case RegexNodeType.Group:
					if ((this.children != null) && (this.children.Count == 1))
						return this.children[0];
					break;
			}
			return this;
		}

		/// <summary>
		/// Replaces the macro references of the tree by the trees of the macros.
		/// </summary>
		public RegexNode ExpandMacros(IRegexMacroMap macroMap) {
			if (this.nodeType == RegexNodeType.MacroReference) {
				RegexNode macroNode = (macroMap != null ? macroMap.GetRegexNodeForMacro(this.stringData) : null);
				if (macroNode == null)
					throw new InvalidRegexPatternException(string.Format("The macro '{0}' is not defined.", this.stringData));
				return new RegexNode(RegexNodeType.Group, macroNode);
			}
			if (this.children != null) {
				for (int index = 0; index < this.children.Count; index++)
					this.children[index] = this.children[index].ExpandMacros(macroMap);
			}
			return this;
		}

		/// <summary>
		/// Throws when the tree names a macro that is not in <paramref name="macroKeys"/>.
		/// </summary>
		public void ValidateMacros(HashSet<string> macroKeys) {
			if ((this.nodeType == RegexNodeType.MacroReference) && ((macroKeys == null) || (!macroKeys.Contains(this.stringData))))
				throw new InvalidRegexPatternException(string.Format("The macro '{0}' is not defined.", this.stringData));
			if (this.children != null) {
				foreach (RegexNode child in this.children)
					child.ValidateMacros(macroKeys);
			}
		}

		public override string ToString() {
			StringBuilder builder = new StringBuilder();
			builder.Append("RegexNode{Type=").Append(this.nodeType);
			if (this.stringData != null)
				builder.Append(",Data=").Append(this.stringData);
			if (this.nodeType == RegexNodeType.Loop)
				builder.Append(",Min=").Append(this.minimum).Append(",Max=").Append(this.maximum);
			builder.Append("}");
			return builder.ToString();
		}

	}

}
