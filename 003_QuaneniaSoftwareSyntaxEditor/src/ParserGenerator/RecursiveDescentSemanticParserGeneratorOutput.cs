using System;
using System.Collections;
using System.Text;
using System.Collections.Specialized;

namespace QuaneniaSoftware.SyntaxEditor.ParserGenerator {

	/// <summary>
	/// Represents the output of generating a semantic parser from a set of grammar rules.
	/// </summary>
	public class RecursiveDescentSemanticParserGeneratorOutput {

		// Private local members
		private Hashtable astCodes							= new Hashtable();				// Holds the code for each AST node class
		private string astNamespace							= null;							// Holds the namespace for the AST classes
		private string astNodeCode							= null;							// Holds the code for the root AST node class
		private string astNodeTypeCode						= null;							// Holds the code for the AST enumeration type
		private string astNodeTypeEnumTypeName				= null;							// Holds the enumeration type of the root AST node class
		private string astVisitorCode						= null;							// Holds the code for the AST visitor class
		private string lexicalStateIDClassCode				= null;							// Holds the code for the list of lexical state IDs
		private StringCollection importedNamespaces			= new StringCollection();		// Holds the complete list of imported namespaces
		private RecursiveDescentSemanticParserGeneratorOutputLanguage outputLanguage		// Holds the language the output is written in
																							= RecursiveDescentSemanticParserGeneratorOutputLanguage.VB;
		private string semanticParserCode					= null;							// Holds the actual generated code
		private string semanticParserNamespace				= null;							// Holds the namespace containing the parser
		private string tokenIDClassCode						= null;							// Holds the code for the list of token IDs

		/// <summary>
		/// Gets the generated AST classes.
		/// </summary>
		/// <value>A <see cref="System.Collections.Hashtable"/> holding the generated AST class names as keys and code as values.</value>
		/// <remarks>The AST hashtable is <strong>not</strong> synchronized and therefore <strong>not</strong> thread safe.</remarks>
		public Hashtable AstCodes {
			get {
				return this.astCodes;
			}
		}

		/// <summary>
		/// Gets or sets the namespace that AST nodes, visitors, and API files will be generated under.
		/// </summary>
		/// <value>The namespace that AST nodes, visitors, and API files will be generated under.</value>
		public string AstNamespace {
			get {
				return this.astNamespace;
			}
			set {
				this.astNamespace = value;
			}
		}

		/// <summary>
		/// Gets or sets the AST support code.
		/// </summary>
		/// <value>A <see cref="System.String"/> holding the AST support code.</value>
		public string AstNodeCode {
			get {
				return this.astNodeCode;
			}
			set {
				this.astNodeCode = value;
			}
		}

		/// <summary>
		/// Gets or sets the AST node type code.
		/// </summary>
		/// <value>A <see cref="System.String"/> holding the AST node type enumeration code.</value>
		public string AstNodeTypeCode {
			get {
				return this.astNodeTypeCode;
			}
			set {
				this.astNodeTypeCode = value;
			}
		}

		/// <summary>
		/// Gets or sets the enumeration type passed to the AST root node class.
		/// </summary>
		/// <value>A <see cref="System.String"/> indicating the enumeration type passed to the AST root node class.</value>
		public string AstNodeTypeEnumTypeName {
			get {
				return this.astNodeTypeEnumTypeName;
			}
			set {
				this.astNodeTypeEnumTypeName = value;
			}
		}

		/// <summary>
		/// Gets or sets the AST visitor code.
		/// </summary>
		/// <value>A <see cref="System.String"/> holding the visitor class code.</value>
		public string AstVisitorCode {
			get {
				return this.astVisitorCode;
			}
			set {
				this.astVisitorCode = value;
			}
		}

		/// <summary>
		/// Gets the list of namespaces that must be imported for this generated code to compile.
		/// </summary>
		/// <value>A <see cref="StringCollection"/> containing a list of namespaces that must be imported for this generated code to compile.</value>
		public StringCollection ImportedNamespaces {
			get {
				return this.importedNamespaces;
			}
		}

		/// <summary>
		/// Gets or sets the lexical state IDs enumeration code.
		/// </summary>
		/// <value>A <c>string</c> containing the lexical state IDs enumeration code.</value>
		public string LexicalStateIDClassCode {
			get {
				return this.lexicalStateIDClassCode;
			}
			set {
				this.lexicalStateIDClassCode = value;
			}
		}

		/// <summary>
		/// Gets or sets the language the output should be written in.
		/// </summary>
		/// <value>One of the RecursiveDescentSemanticParserGeneratorOutputLanguage enumeration values.</value>
		public RecursiveDescentSemanticParserGeneratorOutputLanguage OutputLanguage {
			get {
				return this.outputLanguage;
			}
			set {
				this.outputLanguage = value;
			}
		}

		/// <summary>
		/// Gets or sets the semantic parser code.
		/// </summary>
		/// <value>A <see cref="System.String"/> holding the semantic parser code.</value>
		public string SemanticParserCode {
			get {
				return this.semanticParserCode;
			}
			set {
				this.semanticParserCode = value;
			}
		}

		/// <summary>
		/// Gets or sets the namespace the semantic parser should be generated under.
		/// </summary>
		/// <value>The namespace the semantic parser should be generated under.</value>
		public string SemanticParserNamespace {
			get {
				return this.semanticParserNamespace;
			}
			set {
				this.semanticParserNamespace = value;
			}
		}

		/// <summary>
		/// Gets or sets the token IDs enumeration code.
		/// </summary>
		/// <value>A <c>string</c> containing the token IDs enumeration code.</value>
		public string TokenIDClassCode {
			get {
				return this.tokenIDClassCode;
			}
			set {
				this.tokenIDClassCode = value;
			}
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents the current parser and AST code.
		/// </summary>
		/// <returns>A <see cref="System.String"/> that represents the current parser and AST code.</returns>
		public override string ToString() {
			// Each property is appended as it stands, so a null code block adds nothing while a
			// null namespace leaves a bare "Namespace " or "namespace  {" line; the caller must
			// set both namespaces before calling this.
			StringBuilder strCode = new StringBuilder();
			// Every value other than VB falls through to the C# branch, so adding another output
			// language means adding a branch here as well.
			if (this.outputLanguage == RecursiveDescentSemanticParserGeneratorOutputLanguage.VB) {
				// Output imported namespaces
				foreach (string Namespace in this.importedNamespaces)
					strCode.Append("Imports " + Namespace + Environment.NewLine);
				strCode.Append(Environment.NewLine);

				// Output parser code
				strCode.Append("Namespace " + this.semanticParserNamespace + Environment.NewLine);
				strCode.Append(Environment.NewLine);
				strCode.Append("\t#Region \"Token IDs\"" + Environment.NewLine);
				// The token, lexical state and parser code blocks are appended with no newline
				// after them, so each must end with its own line break or the following region
				// directive lands on the same line.
				strCode.Append(this.tokenIDClassCode);
				strCode.Append("\t#End Region" + Environment.NewLine);
				strCode.Append(Environment.NewLine);
				strCode.Append("\t#Region \"Lexical State IDs\"" + Environment.NewLine);
				strCode.Append(this.lexicalStateIDClassCode);
				strCode.Append("\t#End Region" + Environment.NewLine);
				strCode.Append(Environment.NewLine);
				strCode.Append("\t#Region \"Semantic Parser\"" + Environment.NewLine);
				strCode.Append(this.semanticParserCode);
				strCode.Append("\t#End Region" + Environment.NewLine);
				strCode.Append(Environment.NewLine);
				strCode.Append("End Namespace" + Environment.NewLine);

				// Add separator
				strCode.Append(Environment.NewLine);

				// Output AST code
				if (this.astCodes.Count > 0) {
					strCode.Append(Environment.NewLine + "#Region \"Generated AST Node Classes\"" + Environment.NewLine);
					strCode.Append("Namespace " + this.astNamespace + Environment.NewLine + Environment.NewLine);
					// The node type and visitor blocks are optional and skipped when null, but the
					// root node code is always appended, followed by a newline even when it is
					// null.
					if (this.astNodeTypeCode != null)
						strCode.Append(this.astNodeTypeCode + Environment.NewLine);
					strCode.Append(this.astNodeCode + Environment.NewLine);
					if (this.astVisitorCode != null)
						strCode.Append(this.astVisitorCode + Environment.NewLine);
					// Hashtable order is not insertion order, so the order of the AST classes in
					// the output can differ from the order in which they were added.
					foreach (string Code in this.astCodes.Values)
						strCode.Append(Code + Environment.NewLine);
					strCode.Append("End Namespace" + Environment.NewLine);
					strCode.Append("#End Region" + Environment.NewLine);
					strCode.Append(Environment.NewLine);
				}
			}
			else {
				// Output imported namespaces
				foreach (string Namespace in this.importedNamespaces)
					strCode.Append("using " + Namespace + ";" + Environment.NewLine);
				strCode.Append(Environment.NewLine);

				// Output parser code
				strCode.Append("namespace " + this.semanticParserNamespace + " {" + Environment.NewLine);
				strCode.Append(Environment.NewLine);
				strCode.Append("\t#region Token IDs" + Environment.NewLine);
				strCode.Append(this.tokenIDClassCode);
				strCode.Append("\t#endregion" + Environment.NewLine);
				strCode.Append(Environment.NewLine);
				strCode.Append("\t#region Lexical State IDs" + Environment.NewLine);
				strCode.Append(this.lexicalStateIDClassCode);
				strCode.Append("\t#endregion" + Environment.NewLine);
				strCode.Append(Environment.NewLine);
				strCode.Append("\t#region Semantic Parser" + Environment.NewLine);
				strCode.Append(this.semanticParserCode);
				strCode.Append("\t#endregion" + Environment.NewLine);
				strCode.Append(Environment.NewLine);
				strCode.Append("}" + Environment.NewLine);

				// Add separator
				strCode.Append(Environment.NewLine);

				// Output AST code
				if (this.astCodes.Count > 0) {
					// The AST namespace is a separate, second namespace block following the parser
					// namespace, so it may differ from SemanticParserNamespace.
					strCode.Append(Environment.NewLine + "#region Generated AST Node Classes" + Environment.NewLine);
					strCode.Append("namespace " + this.astNamespace + " {" + Environment.NewLine + Environment.NewLine);
					if (this.astNodeTypeCode != null)
						strCode.Append(this.astNodeTypeCode  + Environment.NewLine);
					strCode.Append(this.astNodeCode + Environment.NewLine);
					if (this.astVisitorCode != null)
						strCode.Append(this.astVisitorCode  + Environment.NewLine);
					foreach (string Code in this.astCodes.Values)
						strCode.Append(Code + Environment.NewLine);
					strCode.Append("}" + Environment.NewLine);
					strCode.Append("#endregion" + Environment.NewLine);
					strCode.Append(Environment.NewLine);
				}
			}
			return strCode.ToString();
		}
	}
}
