/*
 * Schema tree node for a database object, labelled with its property name and any return type,
 * such as "Foo -> Int32" plus two trailing spaces.
 */
using System;
using System.Linq.Expressions;
using System.Windows.Forms;

using LINQPad.Extensibility.DataContext;
using LINQPad.Reflection;

namespace LINQPad.UI.SchemaTreeInternal
{
	internal class SqlObjectNode : DetailNode
	{
		public readonly DbSchema.SchemaObject Object;
		
		public SqlObjectNode(DbSchema.SchemaObject oi)
			: base (oi.PropertyName + (oi.ReturnInfo == null ? "" : " -> " + oi.ReturnInfo.ClrTypeName) + "  ")
		{
			Object = oi;
			DragText = oi.PropertyName;
			// The drag text gets "( )" when the object has parameters and "()" when it is marked
			// as having parameters but the list is empty.
			if (oi.HasParameters && oi.Parameters.Count > 0) DragText += "( )";
			else if (oi.HasParameters) DragText += "()";
		}
	}
}
