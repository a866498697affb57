/*
 * Wraps a Roslyn syntax node, held as a dynamic object, so the syntax visualizer can show it as a
 * tree entry. It reports whether the node has children, its colour, its spans and its missing
 * flag. It yields one wrapper per child node or token, labelled by reflection with the name of a
 * public property that holds that child.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using LINQPad.UI;

namespace LINQPad.SyntaxVisualizer
{
	internal class SyntaxNodeWrapper : SyntaxWrapper
	{
		private readonly dynamic _node;

		public SyntaxNodeWrapper(Assembly languageAssembly, object node, string typedPropName)
			: base(languageAssembly, node, typedPropName)
		{
			_node = node;
		}

		public override object GetSyntaxObject()
		{
			return _node;
		}

		public override bool CanExpand() => _node.ChildNodesAndTokens().Count > 0;

		public override bool IsTriviaOrStructuredTrivia => _node.IsPartOfStructuredTrivia();

		public override IEnumerable GetChildren()
		{
			var properties = ((Type)_node.GetType()).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);

			// For Red nodes, do some funky reflection stuff to get only child syntax nodes and tokens.
			// Then group by those values, to map each child to the name of a property that holds it (we can have duplicates).
			var childPropsByValue = properties
				.Where(p => TypeUtil.Is(p.PropertyType, "Microsoft.CodeAnalysis.SyntaxNode", "Microsoft.CodeAnalysis.SyntaxToken"))
				.Select(GetPropErrHandled)
				.Where(p => p.Value != null)
				.GroupBy(p => p.Value, g => g.Name)
				.ToDictionary(g => g.Key, g => g.First());

			// A child held by several properties keeps the first name in the group. A child held
			// by none gets null from GetValueOrDefault.
			foreach (var child in _node.ChildNodesAndTokens())
				yield return Get(
					_languageAssembly,
					child,
					childPropsByValue.GetValueOrDefault((object)(child.IsNode ? child.AsNode() : child.AsToken()))
				);
		}

		/// <summary>
		/// Structured-trivia nodes are light blue in every theme. Other nodes follow the dark or
		/// light theme.
		/// </summary>
		public override Color GetColor() => _node.IsPartOfStructuredTrivia() ?
			Color.FromArgb(145, 170, 255) :
			Themer.IsDark ? Themer.BlueText : Color.FromArgb(0, 0, 220);

		public override dynamic GetSpan() => _node.Span;
		public override dynamic GetFullSpan() => _node.FullSpan;

		public override bool GetIsMissing() => _node.IsMissing;

		public override string GetText()
		{
			return string.Empty;
		}

		/// <summary>
		/// Pairs a property's name with its value on the wrapped node, for the grouping in
		/// GetChildren.
		/// </summary>
		private (string Name, dynamic Value) GetPropErrHandled(PropertyInfo p)
		{
			var name = p.Name;
			return (name, p.GetValue(_node));
		}
	}
}
