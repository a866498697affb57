/*
 * Wraps Roslyn syntax nodes, tokens and trivia behind one abstract type that WPF views can bind
 * to. A static factory picks the concrete wrapper from the runtime type of a dynamic syntax
 * object. Each wrapper caches its child array, tree text and type name the first time they are
 * read. Kind is found by calling the language's Kind extension through reflection, and graph depth
 * is chosen by counting visible descendants one level deeper at a time until a cap is passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media;
using LINQPad;
using LINQPad.UI;
using LINQPad.SyntaxVisualizer;
using System.Runtime.CompilerServices;

namespace LINQPad.SyntaxVisualizer
{
	abstract class SyntaxWrapper : INotifyPropertyChanged
	{
		/// <summary>
		/// Held as dynamic so members such as GetDiagnostics, Language and IsNode bind at runtime
		/// for either language.
		/// </summary>
		readonly public dynamic Raw;
		readonly protected Assembly _languageAssembly;
		
		public abstract object GetSyntaxObject ();
		public abstract bool   CanExpand       ();
		public abstract IEnumerable GetChildren ();

		public abstract bool IsTriviaOrStructuredTrivia { get; }

		public abstract bool    GetIsMissing  ();
		public abstract dynamic GetFullSpan   ();
		public abstract object  GetSpan       ();
		public abstract string  GetSourceText ();
		
		SyntaxWrapper[] _children;
		string _treeText, _typeName;
		
		/// <summary>
		/// Returns null for null input or any unrecognised type. A SyntaxNodeOrToken is unwrapped
		/// into a node or token wrapper, so callers never get a wrapper around that struct itself.
		/// </summary>
		public static SyntaxWrapper Get (Assembly languageAssembly, dynamic syntax, string typedPropName = null)
		{
			if (syntax == null) return null;
			
			Type type = syntax.GetType();			
			if (TypeUtil.Is (type, "Microsoft.CodeAnalysis.SyntaxNode"))
				return new SyntaxNodeWrapper (languageAssembly, syntax, typedPropName);
			
			if (TypeUtil.Is (type, "Microsoft.CodeAnalysis.SyntaxToken"))
				return new SyntaxTokenWrapper (languageAssembly, syntax, typedPropName);

			if (TypeUtil.Is (type, "Microsoft.CodeAnalysis.SyntaxTrivia"))
				return new SyntaxTriviaWrapper (languageAssembly, syntax, typedPropName);

			if (TypeUtil.Is (type, "Microsoft.CodeAnalysis.SyntaxNodeOrToken"))
			{
				if (syntax.IsNode)
					return new SyntaxNodeWrapper (languageAssembly, syntax.AsNode(), typedPropName);
				else
					return new SyntaxTokenWrapper (languageAssembly, syntax.AsToken(), typedPropName);
			}
			
			return null;
		}

		public string TreeText
		{
			get { return _treeText ?? (_treeText = GetTreeText()); }
		}
		public string TypeName
		{
			get { return _typeName ?? (_typeName = GetTypeName()); }
		}		
		
		public abstract System.Windows.Media.Color GetTextColor ();
		public           Brush ForegroundBrush => GetTextColor().ToBrush();
		
		public abstract Color GraphNodeBackgroundColor { get; }
		public abstract Color GraphNodeOutlineColor { get; }
		public TextDecorationCollection TextDecorations => GetIsMissing() ? System.Windows.TextDecorations.Strikethrough : new TextDecorationCollection();

		public Visibility DiagnosticsVisibility => HasDiagnostics ? Visibility.Visible : Visibility.Collapsed;
		
		public string GetDiagnosticString()
		{
			var sb = new StringBuilder();
			foreach (var diag in GetDiagnostics()) sb.AppendLine(diag.ToString());
			return sb.ToString().Trim();
		}
		
		bool HasDiagnostics => GetDiagnostics().Cast<object>().Any();
		
		IEnumerable GetDiagnostics()
		{
			var e = (IEnumerable) Raw.GetDiagnostics();
			foreach (dynamic diag in e)
			{
				// Diagnostics with these two IDs are dropped here, so they count neither toward
				// DiagnosticsVisibility nor toward GetDiagnosticString.
				if (diag.Id is "CS1024" or "CS7021")
					continue;
					
				yield return diag;
			}
		}
		
		public object FullSpan => GetFullSpan();
		public string SourceText => GetSourceText();
		
		public event PropertyChangedEventHandler PropertyChanged;

		public void FirePropertyChanged (bool recursively)
		{
			// A null property name tells WPF bindings that every property changed. The recursion
			// walks GetChildren afresh rather than the cached Children array.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
			if (recursively)
				foreach (var w in GetChildren()) (w as SyntaxWrapper)?.FirePropertyChanged( true );
		}
		
		public string TypedPropName { get; private set; }

		public bool IsExpanded { get; set; } = true;
		
		public SyntaxWrapper (Assembly languageAssembly, object raw, string typedPropName)
		{
			_languageAssembly = languageAssembly;
			Raw = raw;
			TypedPropName = typedPropName;
		}
		
		public string GetTypeName ()
		{
			if (Raw == null) return null;
			
			Type type = Raw.GetType();
			// Climbs to the first public base type, so a non-public concrete class is shown under
			// its public ancestor's name.
			while (! type.IsPublic)
				type = type.BaseType;
				
			return type.Name + (GetIsMissing() ? " (missing)" : "");
		}
		
		public SyntaxWrapper[] Children
		{
			get { return _children ?? (_children = GetChildren().OfType<SyntaxWrapper>().ToArray()); }
		}
		
		public Color AmbientColor => ThemerX.Window;

		public string GetKind()
		{
			var obj = GetSyntaxObject();
			// A Language value of "C#" selects CSharpExtensions and anything else selects
			// VisualBasicExtensions. A null result from the reflective call becomes "None".
			var type = "Microsoft.CodeAnalysis." + (((dynamic)obj).Language == "C#" ? "CSharp.CSharpExtensions" : "VisualBasic.VisualBasicExtensions");
			var kind = TypeUtil.TryInvokeStatic (_languageAssembly, type, "Kind", obj);
			return kind == null ? "None" : kind.ToString();
		}

		public virtual string GetTreeText() => GetKind();
		public virtual string GetGraphText() => GetKind();

		public bool IsSelected { get; set; }
		
		/// <summary>
		/// Tries depths 1 to 19 and returns the last depth whose visible descendants stay within
		/// 100, or 20 if none overflow. For a root with 30 children that each have 5, depth 1
		/// counts 30, but depth 2 passes 100 partway through, so the result is 1.
		/// </summary>
		public int GetOptimumDepthForGraph (bool includeTokens, bool includeTrivia)
		{
			const int limit = 100;
			const int maximum = 20;
			
			for (int i = 1; i < maximum; i++)
			{
				int count = 0;
				CountChildren (ref count, limit, i, includeTokens, includeTrivia);
				if (count > limit) return i - 1;
			}
			
			return maximum;
		}
		
		void CountChildren (ref int count, int limit, int depth, bool includeTokens, bool includeTrivia)
		{
			// Without tokens, only nodes are counted and includeTrivia is ignored. With tokens but
			// no trivia, nodes and tokens are counted.
			var children = Children.AsEnumerable();
			if (! includeTokens)      children = children.Where (t => t is SyntaxNodeWrapper);
			else if (! includeTrivia) children = children.Where (t => t is SyntaxNodeWrapper || t is SyntaxTokenWrapper);
			
			foreach (var _ in children)
				if (count++ > limit) return;

			// Depth 1 counts only this level. Deeper levels recurse with depth reduced by one and
			// stop as soon as the shared count overflows.
			if (depth == 1) return;

			foreach (var ch in children)
			{
				ch?.CountChildren(ref count, limit, depth - 1, includeTokens, includeTrivia);
				if (count > limit) return;
			}
		}
		
		protected static string Escape (string s)
		{
			// Replacing "\r\n" before "\n" makes a Windows line break show as a single symbol
			// rather than two.
			return s.Replace( "\r\n", "⏎" ).Replace( "\n", "⏎" ).Replace( "\t", "⇥" );
		}
		
		protected static string TrimLength (string s) => StringUtil.TrimTo (s, 100, true, 3);
		
		/// <summary>
		/// Searches depth-first through the children before testing itself, so the innermost
		/// element whose full span contains textSpan is returned. Children of excluded kinds are
		/// skipped together with everything beneath them.
		/// </summary>
		public SyntaxWrapper FindChildWithSpan (dynamic textSpan, bool includeTokens, bool includeTrivia)
		{
			if (this.Children.Length > 0)
				foreach (SyntaxWrapper child in this.Children)
				{
					if (! includeTokens && child is SyntaxTokenWrapper || ! includeTrivia && child is SyntaxTriviaWrapper)
						continue;
						
					dynamic found = child.FindChildWithSpan (textSpan, includeTokens, includeTrivia);
					if (found != null)  return found;
				}
					
			return this.GetFullSpan().Contains (textSpan) ? this : null;
		}
	}
}
