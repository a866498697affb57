/*
 * Builds C# source text as a tree: a NamespaceBuilder holds TypeBuilders, and each TypeBuilder
 * collects members and nested types through its Define methods. Types keep full dotted names but
 * declare only the last segment. ToString renders from the top down, wrapping types in a namespace
 * block when one is named, and Identifier prefixes C# keywords with @.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.Drivers.CSharpCodeBuilder
{
	/// <summary>
	/// The order of these values sets the output order, because GetBody sorts members by this
	/// value, so nested types come first and enum members come last.
	/// </summary>
	internal enum MemberKind
	{
		Type, Field, Constructor, Property, Method, EnumMember
	}

	internal class TypeBuilder : TypeOrMemberBuilder
	{
		/// <summary>
		/// Takes the text after the last dot, so "Ns.Outer.Inner" gives "Inner", and a name with no
		/// dot is returned whole.
		/// </summary>
		public Identifier SimpleName => Name.Name.Contains('.') ? Name.Name.Substring(Name.Name.LastIndexOf('.') + 1) : Name;

		public string          BaseDeclarations;
		public string          TypeKind;

		public TypeBuilder (Identifier name, string modifiers, string typeKind = "class", string baseDeclarations = "")
			: base (MemberKind.Type, name, modifiers, hasDecl: true)
		{
			BaseDeclarations = baseDeclarations ?? "";
			TypeKind = typeKind;
		}

		public readonly List<TypeOrMemberBuilder> Members = new List<TypeOrMemberBuilder>();

		/// <summary>
		/// OrderBy is stable, so members of the same kind keep the order in which they were
		/// defined.
		/// </summary>
		public override string GetBody (string indent) =>
			String.Join ("\r\n", from m in Members.OrderBy (m => m.Kind) select m.ToString (indent));

		/// <summary>
		/// When BaseDeclarations is empty, the declaration ends in a trailing space.
		/// </summary>
		public override string Declaration => Modifiers + " " + TypeKind + " " + SimpleName + " " + BaseDeclarations;

		public TypeBuilder DefineNestedType (Identifier name, string modifiers, string typeKind = "class", string baseDeclarations = "")
		{
			// The concatenation renders name through Identifier.ToString, so a keyword segment is
			// stored already prefixed with @.
			var t = new TypeBuilder (Name + "." + name, modifiers, typeKind, baseDeclarations);
			Members.Add (t);
			return t;
		}

		public FieldBuilder DefineField (Identifier name, string modifiers, string fieldType, string initializer = null)
		{
			var f = new FieldBuilder (name, modifiers, fieldType, initializer);
			Members.Add (f);
			return f;
		}

		public EnumMemberBuilder DefineEnumMember (Identifier name, string attributes)
		{
			var f = new EnumMemberBuilder (name, attributes);
			Members.Add (f);
			return f;
		}

		public PropertyBuilder DefineProperty (Identifier name, string modifiers, string propertyTypeName, bool isBlock = false, string body = null)
		{
			var p = new PropertyBuilder (name, modifiers, propertyTypeName, isBlock, body);
			Members.Add (p);
			return p;
		}

		public MethodBuilder DefineConstructor (string modifiers, string declarationSuffix = "", bool isBlock = false, string body = null, params ParameterBuilder[] parameters)
		{
			// A constructor is named after the last segment of the type's name and gets an empty
			// return type.
			var m = new MethodBuilder (MemberKind.Constructor, SimpleName, modifiers, "", declarationSuffix, isBlock, body, parameters);
			Members.Add (m);
			return m;
		}

		public MethodBuilder DefineMethod (Identifier name, string modifiers, string returnTypeName, string declarationSuffix = null, bool isBlock = false, string body = null, params ParameterBuilder[] parameters)
		{
			var m = new MethodBuilder (MemberKind.Method, name, modifiers, returnTypeName, declarationSuffix, isBlock, body, parameters);
			Members.Add (m);
			return m;
		}
	}

	internal class NamespaceBuilder
	{
		public readonly Identifier         Namespace;
		public          string             Header;
		public readonly List<TypeBuilder>  Types = new List<TypeBuilder> ();

		public NamespaceBuilder (Identifier nameSpace = default (Identifier), string header = null)
		{
			Header    = header;
			Namespace = nameSpace;
		}

		public TypeBuilder DefineType (Identifier name, string modifiers, string typeKind = "class", string baseDeclarations = "")
		{
			var t = new TypeBuilder (Namespace.IsEmpty ? name : Namespace + "." + name, modifiers, typeKind, baseDeclarations);
			Types.Add (t);
			return t;
		}

		/// <summary>
		/// A null Header renders as empty, so the output still begins with a line break, and types
		/// are indented by one tab only inside a namespace block.
		/// </summary>
		public override string ToString () =>
			Header + "\r\n" +
			(Namespace.IsEmpty ? "" : "namespace " + Namespace + "\r\n{\r\n") +
			String.Join ("\r\n", from t in Types select t.ToString (Namespace.IsEmpty ? "" : "\t")) +
			(Namespace.IsEmpty ? "" : "\r\n}");
	}

	internal struct Identifier
	{
		/// <summary>
		/// Here _name is null, but Name maps it to "", so both Empty and default count as IsEmpty.
		/// </summary>
		public static readonly Identifier Empty = default(Identifier);

		readonly string _name;

		public static implicit operator Identifier (string name) => new Identifier (name);

		public string Name => _name ?? "";
		public Identifier (string name) { _name = name; }

		public bool IsEmpty => Name == "";

		public override string ToString () => 
			DataContextDriver.IsCSharpKeyword (Name) || DataContextDriver.IsContextualCSharpKeyword (Name) ? "@" + Name : Name;
	}
}
