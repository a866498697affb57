/*
 * Holds the settings for one AST node type, such as the declaration text pieces, base type name,
 * interfaces, description, image index, abstract flag and a list of properties. Callers set the
 * fields directly; the constructors set only Name.
 */
using System.Collections;

namespace QuaneniaSoftware.SyntaxEditor.ParserGenerator
{
	/// <summary>
	/// Represents a single AST node.
	/// </summary>
	internal class AstNodeTemplate
	{
		// Fields
		internal string		DeclarationsConstructor;
		internal string		DeclarationsDefault;
		internal string		DeclarationsField;
		internal string		Description;
		internal string		ImageIndex;
		internal string		Implements;
		internal string		InheritsName;
		internal bool		IsAbstract;
		internal string		Name;
		/// <summary>
		/// Starts as an empty untyped list, so any code reading it must cast each item.
		/// </summary>
		internal ArrayList	Properties = new ArrayList();
		
		internal AstNodeTemplate(string name)
		{
			this.Name = name;
		}

		internal class Property
		{
			internal string						Description;
			internal AstNodeTemplate.PropertyType	PropertyType;
			internal string						Name;
			internal string						TypeName;
			
			internal Property(string name)
			{
				this.Name = name;
			}
		}
		
		internal enum PropertyType
		{
			Simple,
			AstNode,
			AstNodeList,
		}
	}
}
