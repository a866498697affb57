/*
 * The members that a TypeBuilder collects: fields, properties, methods and constructors, enum
 * members and method parameters. Each renders itself as C# at a given indent; block bodies go on
 * their own lines between braces, one tab further in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LINQPad.Drivers.CSharpCodeBuilder
{
	internal abstract class TypeOrMemberBuilder
	{
		public readonly MemberKind Kind;
		public Identifier Name;
		public string Modifiers;
		/// <summary>False for members that are a single line with no separate body (fields, enum members).</summary>
		public readonly bool HasDeclaration;

		protected TypeOrMemberBuilder (MemberKind kind, Identifier name, string modifiers, bool hasDecl)
		{
			Kind = kind;
			Name = name;
			Modifiers = modifiers ?? "";
			HasDeclaration = hasDecl;
		}

		public abstract string Declaration { get; }

		public virtual string GetBody (string indent) => "";

		/// <summary>Joins the non-empty parts with single spaces.</summary>
		protected static string Join (params string[] parts) => string.Join (" ", parts.Where (p => !string.IsNullOrWhiteSpace (p)).Select (p => p.Trim ()));

		public virtual string ToString (string indent) =>
			HasDeclaration
				? indent + Declaration.TrimEnd () + "\r\n" + indent + "{\r\n" + GetBody (indent + "\t") + "\r\n" + indent + "}"
				: indent + Declaration;

		public override string ToString () => ToString ("");

		/// <summary>Indents each line of a block body.</summary>
		protected static string IndentBlock (string body, string indent) =>
			string.IsNullOrEmpty (body) ? "" : string.Join ("\r\n", body.Replace ("\r\n", "\n").Split ('\n').Select (line => line.Length == 0 ? "" : indent + line));
	}

	internal class FieldBuilder : TypeOrMemberBuilder
	{
		public string FieldTypeName;
		public string Initializer;

		public FieldBuilder (Identifier name, string modifiers, string fieldTypeName, string initializer = null)
			: base (MemberKind.Field, name, modifiers, hasDecl: false)
		{
			FieldTypeName = fieldTypeName;
			Initializer = initializer;
		}

		public override string Declaration => Join (Modifiers, FieldTypeName, Name.ToString ()) + (Initializer == null ? "" : " = " + Initializer) + ";";
	}

	internal class PropertyBuilder : TypeOrMemberBuilder
	{
		public string PropertyTypeName;
		/// <summary>True when Body holds accessors to put between braces on lines of their own.</summary>
		public bool IsBlock;
		/// <summary>E.g. "{ get; set; }" or "=> x;" (not a block), or the accessors (a block).</summary>
		public string Body;

		public PropertyBuilder (Identifier name, string modifiers, string propertyTypeName, bool isBlock = false, string body = null)
			: base (MemberKind.Property, name, modifiers, hasDecl: false)
		{
			PropertyTypeName = propertyTypeName;
			IsBlock = isBlock;
			Body = body;
		}

		public override string Declaration => Join (Modifiers, PropertyTypeName, Name.ToString ());

		public override string GetBody (string indent) => IndentBlock (Body, indent);

		public override string ToString (string indent) =>
			IsBlock
				? indent + Declaration + "\r\n" + indent + "{\r\n" + GetBody (indent + "\t") + "\r\n" + indent + "}"
				: indent + Declaration + " " + (Body ?? "{ get; set; }");
	}

	internal class MethodBuilder : TypeOrMemberBuilder
	{
		public string ReturnTypeName;
		/// <summary>Text after the parameter list, e.g. ": base(options)".</summary>
		public string DeclarationSuffix;
		/// <summary>True when Body holds statements to put between braces; else Body is e.g. "=> x;".</summary>
		public bool IsBlock;
		public string Body;
		public ParameterBuilder[] Parameters;

		public MethodBuilder (MemberKind kind, Identifier name, string modifiers, string returnTypeName, string declarationSuffix, bool isBlock, string body, params ParameterBuilder[] parameters)
			: base (kind, name, modifiers, hasDecl: false)
		{
			ReturnTypeName = returnTypeName;
			DeclarationSuffix = declarationSuffix;
			IsBlock = isBlock;
			Body = body;
			Parameters = parameters ?? new ParameterBuilder[0];
		}

		public override string Declaration =>
			Join (Modifiers, ReturnTypeName, Name.ToString () + " (" + string.Join (", ", Parameters.Select (p => p.ToString ())) + ")", DeclarationSuffix);

		public override string GetBody (string indent) => IndentBlock (Body, indent);

		public override string ToString (string indent) =>
			IsBlock || string.IsNullOrWhiteSpace (Body)
				? indent + Declaration + "\r\n" + indent + "{\r\n" + GetBody (indent + "\t") + (string.IsNullOrEmpty (Body) ? "" : "\r\n") + indent + "}"
				: indent + Declaration + " " + Body.Trim ();
	}

	internal class ParameterBuilder
	{
		public Identifier Name;
		public string TypeName;
		/// <summary>Attribute text without brackets, or null.</summary>
		public string Attributes;

		public ParameterBuilder (Identifier name, string typeName, string attributes)
		{
			Name = name;
			TypeName = typeName;
			Attributes = attributes;
		}

		public override string ToString () => (string.IsNullOrEmpty (Attributes) ? "" : "[" + Attributes + "] ") + TypeName + " " + Name;
	}

	internal class EnumMemberBuilder : TypeOrMemberBuilder
	{
		/// <summary>Attribute text without brackets, or null.</summary>
		public string Attributes;

		public EnumMemberBuilder (Identifier name, string attributes)
			: base (MemberKind.EnumMember, name, "", hasDecl: false)
		{
			Attributes = attributes;
		}

		public override string Declaration => (string.IsNullOrEmpty (Attributes) ? "" : "[" + Attributes + "] ") + Name + ",";
	}
}
