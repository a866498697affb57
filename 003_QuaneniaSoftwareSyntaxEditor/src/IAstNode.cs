using System;
using System.Collections;
using System.Drawing;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// A node of an abstract syntax tree.
	/// </summary>
	public interface IAstNode {
		int ChildNodeCount { get; }
		AstNodeList ChildNodes { get; }
		bool Contains(int offset);
		int ContextID { get; set; }
		int EndOffset { get; set; }
		IAstNode FindAncestor(Type type);
		IAstNode FindDescendant(Type type, int offset);
		IAstNode FindNodeRecursive(int offset);
		bool HasStartOffset { get; }
		string Key { get; }
		IAstNode ParentNode { get; set; }
		int StartOffset { get; set; }
		TextRange TextRange { get; set; }
	}

	/// <summary>
	/// A list of syntax tree nodes.
	/// </summary>
	public interface IAstNodeList : ICollection {
		int Add(IAstNode value);
		void AddRange(IAstNode[] values);
		void Clear();
		bool Contains(IAstNode value);
		int IndexOf(IAstNode value);
		bool IsFixedSize { get; }
		bool IsReadOnly { get; }
		IAstNode ParentNode { get; }
		void Remove(IAstNode value);
		IAstNode this[int index] { get; }
		IAstNode[] ToArray();
	}

	/// <summary>
	/// A syntax tree node that can be collapsed by outlining.
	/// </summary>
	public interface ICollapsibleNode {
		int EndOffset { get; }
		bool IsCollapsible { get; }
		string Key { get; }
		int StartOffset { get; }
	}

	/// <summary>
	/// The data that an outlining node was parsed with.
	/// </summary>
	public interface IOutliningNodeParseData {
		bool IndicatorVisible { get; }
		bool IsLanguageTransition { get; }
		string Key { get; }
	}

	/// <summary>
	/// The result of a semantic parse.
	/// </summary>
	public interface ISemanticParseData {
	}

	/// <summary>
	/// The root of a syntax tree made by a semantic parse.
	/// </summary>
	public interface ICompilationUnit : IAstNode, ISemanticParseData {
		bool HasErrors { get; }
		bool HasLanguageTransitions { get; set; }
		bool ShouldVisitChildNodesForOutlining(IAstNode node);
		string SourceKey { get; set; }
		IList SyntaxErrors { get; }
		void UpdateOutliningParser(CollapsibleNodeOutliningParser outliningParser);
	}

	/// <summary>
	/// An object that receives the result of a semantic parse.
	/// </summary>
	public interface ISemanticParseDataTarget {
		string Guid { get; }
		void NotifySemanticParseComplete(SemanticParserServiceRequest request);
	}

	/// <summary>
	/// Performs the semantic parse of a request.
	/// </summary>
	public interface ISemanticParserServiceProcessor {
		void Process(SemanticParserServiceRequest request);
	}

	/// <summary>
	/// A modification that can be undone.
	/// </summary>
	public interface IUndoableModification {
		string Name { get; }
	}

	/// <summary>
	/// An object that covers a range of text.
	/// </summary>
	public interface ITextRange {
		TextRange TextRange { get; set; }
	}

	/// <summary>
	/// A span markup that can be exported (HTML, RTF) with its own fore color.
	/// </summary>
	public interface IExportableSpanMarkup {
		Color ExportForeColor { get; }
	}

}
