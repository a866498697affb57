using System;
using System.Collections.Specialized;
using System.IO;
using System.Xml;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Represents a code snippet.
	/// </summary>
	/// <remarks>
	/// The <see cref="CodeSnippet"/> object corresponds to an XML string form factor used by Visual Studio to store code snippets.
	/// See http://msdn.microsoft.com/library/default.asp?url=/library/en-us/vsintro7/html/vxoridefcodesnippetsfileformat.asp for documentation of the file type.
	/// </remarks>
	public class CodeSnippet
	{
		private string						author;
		private string						codeKind;
		private string						codeLanguage;
		private string						codeText;
		private CodeSnippetDeclarationCollection declarations = new CodeSnippetDeclarationCollection();
		private string						description;
		private string						format = "1.0.0";
		private string						helpUrl;
		private int							imageIndex = 1;
		private CodeSnippetImportCollection imports = new CodeSnippetImportCollection();
		private bool isHeaderOnly;
		private StringCollection			keywords = new StringCollection();
		private CodeSnippetReferenceCollection references = new CodeSnippetReferenceCollection();
		private string						shortcut;
		private CodeSnippetTypes			snippetTypes = CodeSnippetTypes.Expansion;
		private string						sourceFile;
		private object						tag;
		private string						title;

		internal const string				EndText = "$end$";
		private const string				Format100 = "1.0.0";
		internal const string				SelectedText = "$selected$";
		private const string				XmlNS = @"http://schemas.microsoft.com/VisualStudio/2005/CodeSnippet";

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippet"/> class with the specified title, code language, and code text.
		/// </summary>
		/// <param name="title">The title.</param>
		/// <param name="codeLanguage">The code language.</param>
		/// <param name="codeText">The code text.</param>
		public CodeSnippet(string title, string codeLanguage, string codeText)
			: this()
		{
			this.title = title;
			this.codeLanguage = codeLanguage;
			this.codeText = codeText;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippet"/> class.
		/// </summary>
		internal CodeSnippet()
			: base()
		{}

		/// <summary>
		/// Loads the specified XML documents into an array of <see cref="CodeSnippet"/> objects.
		/// </summary>
		/// <param name="document">The source <see cref="XmlDocument"/>.</param>
		/// <param name="sourceFile">The source XML file.</param>
		/// <param name="headerOnly">A value indicating whether to load only header information, which improves performance.</param>
		/// <returns>An array of <see cref="CodeSnippet"/> objects.</returns>
		private static CodeSnippet[] LoadFromXmlCore(XmlDocument document, string sourceFile, bool headerOnly)
		{
			XmlNamespaceManager namespaceManager = new XmlNamespaceManager(document.NameTable);
			// Every XPath query below uses the "cs" prefix. Elements not in this namespace are
			// never matched, so a file without the namespace loads as an empty array or as blank
			// snippets.
			namespaceManager.AddNamespace("cs", XmlNS);

			XmlNode[] codeSnippetNodes;
			// Accepts either a single CodeSnippet root or a CodeSnippets root with CodeSnippet
			// children. The root name is compared without a prefix, so a prefixed root falls
			// through to the child query, and a root of any other name yields an empty array.
			if (document.DocumentElement.Name == "CodeSnippet")
				codeSnippetNodes = new XmlNode[] {document.DocumentElement};
			else
			{
				XmlNodeList codeSnippetNodeList = document.DocumentElement.SelectNodes("cs:CodeSnippet", namespaceManager);
				codeSnippetNodes = new XmlNode[codeSnippetNodeList.Count];
				for (int i = 0; i < codeSnippetNodes.Length; i++)
					codeSnippetNodes[i] = codeSnippetNodeList[i];
			}

			CodeSnippet[] snippets = new CodeSnippet[codeSnippetNodes.Length];
			for (int i = 0; i < codeSnippetNodes.Length; i++)
			{
				XmlNode codeSnippetNode = codeSnippetNodes[i];
				CodeSnippet item = new CodeSnippet();
				item.SourceFile = sourceFile;
				item.IsHeaderOnly = headerOnly;
				snippets[i] = item;

				if (codeSnippetNode.SelectSingleNode("cs:Header/cs:Author", namespaceManager) != null)
					item.Author = codeSnippetNode.SelectSingleNode("cs:Header/cs:Author", namespaceManager).InnerText;

				if (codeSnippetNode.SelectSingleNode("cs:Header/cs:Description", namespaceManager) != null)
					item.Description = codeSnippetNode.SelectSingleNode("cs:Header/cs:Description", namespaceManager).InnerText;

				if (codeSnippetNode.SelectSingleNode("cs:Header/cs:HelpUrl", namespaceManager) != null)
					item.HelpUrl = codeSnippetNode.SelectSingleNode("cs:Header/cs:HelpUrl", namespaceManager).InnerText;

				if (codeSnippetNode.SelectSingleNode("cs:Header/cs:Shortcut", namespaceManager) != null)
					item.shortcut = codeSnippetNode.SelectSingleNode("cs:Header/cs:Shortcut", namespaceManager).InnerText;

				if (codeSnippetNode.SelectSingleNode("cs:Header/cs:Title", namespaceManager) != null)
					item.Title = codeSnippetNode.SelectSingleNode("cs:Header/cs:Title", namespaceManager).InnerText;

				foreach (XmlNode keywordNode in codeSnippetNode.SelectNodes("cs:Header/cs:Keywords/cs:Keyword", namespaceManager))
					item.Keywords.Add(keywordNode.InnerText.Trim());

				// Starts at zero so the loop can tell whether any type was declared. Unknown type
				// names are ignored, and when none match, the default Expansion is kept.
				CodeSnippetTypes newSnippetTypes = 0;
				foreach (XmlNode snippetTypeNode in codeSnippetNode.SelectNodes("cs:Header/cs:SnippetTypes/cs:SnippetType", namespaceManager))
				{
					switch (snippetTypeNode.InnerText.Trim().ToLower())
					{
						case "expansion":
							newSnippetTypes |= CodeSnippetTypes.Expansion;
							break;
						case "refactoring":
							newSnippetTypes |= CodeSnippetTypes.Refactoring;
							break;
						case "surroundswith":
							newSnippetTypes |= CodeSnippetTypes.SurroundsWith;
							break;
					}
				}

				// Only set on non-zero
				if (newSnippetTypes != 0)
					item.SnippetTypes = newSnippetTypes;

				// In header-only mode, declarations, imports, references and code are never read,
				// so those collections stay empty and CodeText stays null.
				if (!headerOnly)
				{
					// node() also returns text and comment nodes. The switch on Name skips
					// everything except Literal and Object elements.
					foreach (XmlNode declarationNode in codeSnippetNode.SelectNodes("cs:Snippet/cs:Declarations/node()", namespaceManager))
					{
						switch (declarationNode.Name)
						{
							case "Literal":
							case "Object":
							{
								string id = null;
								string defaultValue = null;
								string toolTip = null;
								if (declarationNode.SelectSingleNode("cs:Default", namespaceManager) != null)
									defaultValue = declarationNode.SelectSingleNode("cs:Default", namespaceManager).InnerText;

								if (declarationNode.SelectSingleNode("cs:ID", namespaceManager) != null)
									id = declarationNode.SelectSingleNode("cs:ID", namespaceManager).InnerText;

								if (declarationNode.SelectSingleNode("cs:ToolTip", namespaceManager) != null)
									toolTip = declarationNode.SelectSingleNode("cs:ToolTip", namespaceManager).InnerText;

								CodeSnippetDeclaration newDeclaration = declarationNode.Name == "Literal" ?
									(CodeSnippetDeclaration)new CodeSnippetLiteral(id, defaultValue, toolTip) :
									(CodeSnippetDeclaration)new CodeSnippetObject(id, defaultValue, toolTip);

								// Convert.ToBoolean accepts only "True" or "False" in any case,
								// with surrounding whitespace allowed. A value such as "1" throws
								// a FormatException and aborts the whole load.
								if (declarationNode.Attributes["Editable"] != null)
									newDeclaration.Editable = Convert.ToBoolean(declarationNode.Attributes["Editable"].InnerText);

								if (declarationNode.SelectSingleNode("cs:Function", namespaceManager) != null)
									newDeclaration.Function = declarationNode.SelectSingleNode("cs:Function", namespaceManager).InnerText;

								if (declarationNode.SelectSingleNode("cs:Type", namespaceManager) != null)
									newDeclaration.Type = declarationNode.SelectSingleNode("cs:Type", namespaceManager).InnerText;

								item.Declarations.Add(newDeclaration);
								break;
							}
						}
					}

					foreach (XmlNode importNode in codeSnippetNode.SelectNodes("cs:Snippet/cs:Imports/cs:Import", namespaceManager))
					{
						if (importNode.SelectSingleNode("cs:Namespace", namespaceManager) != null)
							item.Imports.Add(new CodeSnippetImport(importNode.SelectSingleNode("cs:Namespace", namespaceManager).InnerText));
					}

					foreach (XmlNode referenceNode in codeSnippetNode.SelectNodes("cs:Snippet/cs:References/cs:Reference", namespaceManager))
					{
						if (referenceNode.SelectSingleNode("cs:Assembly", namespaceManager) != null)
						{
							CodeSnippetReference newReference = new CodeSnippetReference(referenceNode.SelectSingleNode("cs:Assembly", namespaceManager).InnerText);
							if (referenceNode.SelectSingleNode("cs:Url", namespaceManager) != null)
								newReference.Url = referenceNode.SelectSingleNode("cs:Url", namespaceManager).InnerText;

							item.References.Add(newReference);
						}
					}

					XmlNode codeNode = codeSnippetNode.SelectSingleNode("cs:Snippet/cs:Code", namespaceManager);
					if (codeNode != null)
					{
						if (codeNode.Attributes["Kind"] != null)
							item.CodeKind = codeNode.Attributes["Kind"].InnerText;

						if (codeNode.Attributes["Language"] != null)
							item.CodeLanguage = codeNode.Attributes["Language"].InnerText;

						// Re-runs the same query as codeNode above.
						item.CodeText = codeSnippetNode.SelectSingleNode("cs:Snippet/cs:Code", namespaceManager).InnerText;

						// A snippet with no declared types whose code contains $selected$ gets
						// SurroundsWith added to its default Expansion, giving both flags.
						if ((item.CodeText != null) && (newSnippetTypes == 0) && (item.CodeText.IndexOfOrdinal(SelectedText, 0) != -1))
							item.SnippetTypes |= CodeSnippetTypes.SurroundsWith;
					}
				}
			}

			return snippets;
		}

		/// <summary>
		/// Saves the header and body of this <see cref="CodeSnippet"/> to the specified <see cref="XmlTextWriter"/>.
		/// </summary>
		/// <param name="writer">The destination writer.</param>
		private void SaveToXmlCore(XmlTextWriter writer)
		{
			// Child elements are written without a prefix, so they inherit the default namespace
			// declared on the CodeSnippets root by the callers.
			writer.WriteStartElement("CodeSnippet");

			if (format != null)
				writer.WriteAttributeString("Format", format);

			// Write header
			writer.WriteStartElement("Header");
			
			if (title != null)
				writer.WriteElementString("Title", title);
			
			if (shortcut != null)
				writer.WriteElementString("Shortcut", shortcut);
			
			if (description != null)
				writer.WriteElementString("Description", description);
			
			if (author != null)
				writer.WriteElementString("Author", author);
			
			if (helpUrl != null)
				writer.WriteElementString("HelpUrl", helpUrl);

			writer.WriteStartElement("SnippetTypes");
			if ((snippetTypes & CodeSnippetTypes.Expansion) == CodeSnippetTypes.Expansion)
				writer.WriteElementString("SnippetType", "Expansion");

			if ((snippetTypes & CodeSnippetTypes.SurroundsWith) == CodeSnippetTypes.SurroundsWith)
				writer.WriteElementString("SnippetType", "SurroundsWith");

			if ((snippetTypes & CodeSnippetTypes.Refactoring) == CodeSnippetTypes.Refactoring)
				writer.WriteElementString("SnippetType", "Refactoring");

			writer.WriteEndElement();

			if (keywords.Count > 0)
			{
				writer.WriteStartElement("Keywords");
				foreach (string str in keywords)
					writer.WriteElementString("Keyword", str);

				writer.WriteEndElement();
			}

			writer.WriteEndElement();

			// Write body
			writer.WriteStartElement("Snippet");

			if (references.Count > 0)
			{
				writer.WriteStartElement("References");
				foreach (CodeSnippetReference reference in references)
				{
					writer.WriteStartElement("Reference");

					if (reference.Assembly != null)
						writer.WriteElementString("Assembly", reference.Assembly);

					if (reference.Url != null)
						writer.WriteElementString("Url", reference.Url);

					writer.WriteEndElement();
				}

				writer.WriteEndElement();
			}

			if (imports.Count > 0)
			{
				writer.WriteStartElement("Imports");
				foreach (CodeSnippetImport import in imports)
				{
					writer.WriteStartElement("Import");

					if (import.Namespace != null)
						writer.WriteElementString("Namespace", import.Namespace);

					writer.WriteEndElement();
				}

				writer.WriteEndElement();
			}

			if (declarations.Count > 0)
			{
				writer.WriteStartElement("Declarations");
				foreach (CodeSnippetDeclaration declaration in declarations)
				{
					// Any declaration that is not a CodeSnippetObject is written as a Literal.
					writer.WriteStartElement(declaration is CodeSnippetObject ? "Object" : "Literal");

					// Only false is written, because an absent Editable attribute is taken to mean
					// editable. ToLower turns "False" into "false", as the format expects.
					if (!declaration.Editable)
						writer.WriteAttributeString("Editable", declaration.Editable.ToString().ToLower());

					if (declaration.ID != null)
						writer.WriteElementString("ID", declaration.ID);

					if (declaration.ToolTip != null)
						writer.WriteElementString("ToolTip", declaration.ToolTip);

					if (declaration.Function != null)
						writer.WriteElementString("Function", declaration.Function);

					if (declaration.Type != null)
						writer.WriteElementString("Type", declaration.Type);

					if (declaration.Default != null)
						writer.WriteElementString("Default", declaration.Default);

					writer.WriteEndElement();
				}

				writer.WriteEndElement();
			}

			writer.WriteStartElement("Code");

			if (codeLanguage != null)
				writer.WriteAttributeString("Language", codeLanguage);

			if (codeKind != null)
				writer.WriteAttributeString("Kind", codeKind);

			// CDATA keeps the code's angle brackets and ampersands unescaped. The reader gets them
			// back through InnerText.
			if (codeText != null)
				writer.WriteCData(codeText);

			writer.WriteEndElement();

			// Closes Snippet, then the next closes CodeSnippet. This nesting must match the
			// StartElement calls above.
			writer.WriteEndElement();

			writer.WriteEndElement();
		}

		/// <summary>
		/// Gets or sets the author of the snippet.
		/// </summary>
		public string Author
		{
			get { return this.author; }
			set { this.author = value; }
		}

		/// <summary>
		/// Gets or sets the code kind.
		/// </summary>
		public string CodeKind
		{
			get { return this.codeKind; }
			set { this.codeKind = value; }
		}

		/// <summary>
		/// Gets or sets the code language.
		/// </summary>
		public string CodeLanguage
		{
			get { return this.codeLanguage; }
			set { this.codeLanguage = value; }
		}

		/// <summary>
		/// Gets or sets the code text.
		/// </summary>
		/// <value>The code text.</value>
		public string CodeText
		{
			get { return this.codeText; }
			set { this.codeText = value; }
		}

		/// <summary>
		/// Gets the collection of <see cref="CodeSnippetDeclaration"/> objects used in this snippet.
		/// </summary>
		public CodeSnippetDeclarationCollection Declarations
		{
			get { return this.declarations; }
		}

		/// <summary>
		/// Gets or sets the description of the snippet.
		/// </summary>
		public string Description
		{
			get { return this.description; }
			set { description = value; }
		}

		/// <summary>
		/// Gets or sets the format.
		/// </summary>
		public string Format
		{
			get { return this.format; }
			set { format = value; }
		}

		/// <summary>
		/// Gets or sets the help URL.
		/// </summary>
		public string HelpUrl
		{
			get { return this.helpUrl; }
			set { helpUrl = value; }
		}

		/// <summary>
		/// Gets or sets the image index.
		/// </summary>
		public int ImageIndex
		{
			get { return imageIndex; }
			set { imageIndex = value; }
		}

		/// <summary>
		/// Gets the collection of <see cref="CodeSnippetImport"/> objects used in this snippet.
		/// </summary>
		public CodeSnippetImportCollection Imports
		{
			get { return this.imports; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether this is a header-only <see cref="CodeSnippet"/> object which has limited data representation.
		/// </summary>
		public bool IsHeaderOnly
		{
			get { return this.isHeaderOnly; }
			set { this.isHeaderOnly = value; }
		}

		/// <summary>
		/// Gets the collection of keywords.
		/// </summary>
		public StringCollection Keywords
		{
			get { return this.keywords; }
		}

		/// <summary>
		/// Loads the specified XML document into an array of <see cref="CodeSnippet"/> objects.
		/// </summary>
		/// <param name="path">The path of the XML document.</param>
		/// <returns>An array of <see cref="CodeSnippet"/> objects.</returns>
		public static CodeSnippet[] LoadFromXml(string path)
		{
			// The one-argument overloads load headers only.
			return LoadFromXml(path, true);
		}

		/// <summary>
		/// Loads the specified XML document into an array of <see cref="CodeSnippet"/> objects.
		/// </summary>
		/// <param name="path">The path of the XML document.</param>
		/// <param name="headerOnly">A value indicating whether to load only header information, which improves performance.</param>
		/// <returns>An array of <see cref="CodeSnippet"/> objects.</returns>
		public static CodeSnippet[] LoadFromXml(string path, bool headerOnly)
		{
			XmlDocument document = new XmlDocument();
			// A null resolver stops the load from fetching external DTDs or entities.
			document.XmlResolver = null;
			document.Load(path);

			return LoadFromXmlCore(document, path, headerOnly);
		}
		
		/// <summary>
		/// Loads the specified XML document into an array of <see cref="CodeSnippet"/> objects.
		/// </summary>
		/// <param name="document">The source <see cref="XmlDocument"/>.</param>
		/// <returns>An array of <see cref="CodeSnippet"/> objects.</returns>
		public static CodeSnippet[] LoadFromXml(XmlDocument document)
		{
			return LoadFromXml(document, true);
		}

		/// <summary>
		/// Loads the specified XML document into an array of <see cref="CodeSnippet"/> objects.
		/// </summary>
		/// <param name="document">The source <see cref="XmlDocument"/>.</param>
		/// <param name="headerOnly">A value indicating whether to load only header information, which improves performance.</param>
		/// <returns>An array of <see cref="CodeSnippet"/> objects.</returns>
		public static CodeSnippet[] LoadFromXml(XmlDocument document, bool headerOnly)
		{
			// No source path is known here, so SourceFile stays null on every result.
			return LoadFromXmlCore(document, null, headerOnly);
		}

		/// <summary>
		/// Gets the collection of <see cref="CodeSnippetReference"/> objects used in this snippet.
		/// </summary>
		public CodeSnippetReferenceCollection References
		{
			get { return this.references; }
		}

		/// <summary>
		/// Serializes the <see cref="CodeSnippet"/> to an XML file.
		/// </summary>
		/// <param name="path">The destination path of the XML file.</param>
		/// <remarks>The root node is always <b>CodeSnippets</b>. The header and snippet information are stored as child nodes.</remarks>
		public void SaveToXml(string path)
		{
			XmlTextWriter writer = new XmlTextWriter(path, null);
			try
			{
				writer.Formatting = Formatting.Indented;
				writer.IndentChar = '\t';
				writer.Indentation = 1;

				writer.WriteStartDocument();
				writer.WriteStartElement("CodeSnippets");
				writer.WriteAttributeString("xmlns", XmlNS);

				this.SaveToXmlCore(writer);

				writer.WriteEndDocument();
				writer.Flush();
			}
			finally
			{
				writer.Close();
			}
		}
		
		/// <summary>
		/// Serializes the <see cref="CodeSnippet"/> to an <see cref="XmlDocument"/>.
		/// </summary>
		/// <returns>A new <see cref="XmlDocument"/>.</returns>
		/// <remarks>The root node is always <b>CodeSnippets</b>. The header and snippet information are stored as child nodes.</remarks>
		public XmlDocument SaveToXml()
		{
			MemoryStream stream = new MemoryStream();
			XmlTextWriter writer = new XmlTextWriter(stream, null);

			writer.WriteStartDocument();
			writer.WriteStartElement("CodeSnippets");
			writer.WriteAttributeString("xmlns", XmlNS);

			this.SaveToXmlCore(writer);

			writer.WriteEndDocument();
			writer.Flush();

			// Rewinds so the document can read back what the writer just produced. The writer is
			// never closed, only flushed.
			stream.Position = 0;

			XmlDocument document = new XmlDocument();
			document.Load(stream);
			stream.Close();
			return document;
		}

		/// <summary>
		/// Serializes an array of <see cref="CodeSnippet"/> objects to an XML file.
		/// </summary>
		/// <param name="codeSnippets">The array of <see cref="CodeSnippet"/> objects to write.</param>
		/// <param name="path">The destination path of the XML file.</param>
		/// <remarks>The root node is always <b>CodeSnippets</b>. The header and snippet information for each item in <paramref name="codeSnippets"/> are stored as child nodes.</remarks>
		public static void SaveToXml(CodeSnippet[] codeSnippets, string path)
		{
			XmlTextWriter writer = new XmlTextWriter(path, null);
			try
			{
				writer.Formatting = Formatting.Indented;
				writer.IndentChar = '\t';
				writer.Indentation = 1;

				writer.WriteStartDocument();
				writer.WriteStartElement("CodeSnippets");
				writer.WriteAttributeString("xmlns", XmlNS);

				// An empty array yields a CodeSnippets root with no children.
				foreach (CodeSnippet codeSnippet in codeSnippets)
					codeSnippet.SaveToXmlCore(writer);

				writer.WriteEndDocument();
				writer.Flush();
			}
			finally
			{
				writer.Close();
			}
		}

		/// <summary>
		/// Serializes an array of <see cref="CodeSnippet"/> objects to an <see cref="XmlDocument"/>.
		/// </summary>
		/// <param name="codeSnippets">The array of <see cref="CodeSnippet"/> objects to write.</param>
		/// <returns>A new <see cref="XmlDocument"/>.</returns>
		/// <remarks>The root node is always <b>CodeSnippets</b>. The header and snippet information for each item in <paramref name="codeSnippets"/> are stored as child nodes.</remarks>
		public static XmlDocument SaveToXml(CodeSnippet[] codeSnippets)
		{
			MemoryStream stream = new MemoryStream();
			XmlTextWriter writer = new XmlTextWriter(stream, null);

			writer.WriteStartDocument();
			writer.WriteStartElement("CodeSnippets");
			writer.WriteAttributeString("xmlns", XmlNS);

			foreach (CodeSnippet codeSnippet in codeSnippets)
				codeSnippet.SaveToXmlCore(writer);

			writer.WriteEndDocument();
			writer.Flush();

			stream.Position = 0;

			XmlDocument document = new XmlDocument();
			document.Load(stream);
			stream.Close();
			return document;
		}

		/// <summary>
		/// Gets or sets the shortcut.
		/// </summary>
		public string Shortcut
		{
			get { return this.shortcut; }
			set { shortcut = value; }
		}

		/// <summary>
		/// Contains the types of the snippet.
		/// </summary>
		public CodeSnippetTypes SnippetTypes
		{
			get { return this.snippetTypes; }
			set { this.snippetTypes = value; }
		}

		/// <summary>
		/// Gets or sets the source file.
		/// </summary>
		public string SourceFile
		{
			get { return sourceFile; }
			set { this.sourceFile = value; }
		}

		/// <summary>
		/// Gets or sets the title of the snippet.
		/// </summary>
		public string Title
		{
			get { return title; }
			set { title = value; }
		}

		/// <summary>
		/// Gets or sets the user-defined object containing additional data about the object.
		/// </summary>
		public object Tag
		{
			get { return tag; }
			set { tag = value; }
		}
	}
}
