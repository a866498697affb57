// Stands in for NRefactory's syntax tree (ICSharpCode.NRefactory.Ast) and its visitors (ICSharpCode.NRefactory.Visitors):
// the expression nodes that the parser stand-in makes, each accepting a visitor, and AbstractAstVisitor, which visits
// every node's children so that a subclass overrides only the nodes it looks for.
using System.Collections.Generic;
using ICSharpCode.NRefactory.Visitors;

namespace ICSharpCode.NRefactory.Ast
{
	public interface INode
	{
		IEnumerable<INode> Children { get; }
		object AcceptVisitor (IAstVisitor visitor, object data);
	}

	public abstract class Expression : INode
	{
		public virtual IEnumerable<INode> Children => [];
		public abstract object AcceptVisitor (IAstVisitor visitor, object data);
	}

	public class IdentifierExpression (string identifier) : Expression
	{
		public string Identifier { get; } = identifier;
		public override object AcceptVisitor (IAstVisitor visitor, object data) => visitor.VisitIdentifierExpression (this, data);
		public override string ToString () => Identifier;
	}

	public class ThisReferenceExpression : Expression
	{
		public override object AcceptVisitor (IAstVisitor visitor, object data) => visitor.VisitThisReferenceExpression (this, data);
		public override string ToString () => "this";
	}

	/// <summary>A literal: its value (null for the null literal) and its text.</summary>
	public class PrimitiveExpression (object value, string stringValue) : Expression
	{
		public object Value { get; } = value;
		public string StringValue { get; } = stringValue;
		public override object AcceptVisitor (IAstVisitor visitor, object data) => visitor.VisitPrimitiveExpression (this, data);
		public override string ToString () => StringValue;
	}

	public class ParenthesizedExpression (Expression expression) : Expression
	{
		public Expression Expression { get; } = expression;
		public override IEnumerable<INode> Children => [Expression];
		public override object AcceptVisitor (IAstVisitor visitor, object data) => visitor.VisitParenthesizedExpression (this, data);
		public override string ToString () => "(" + Expression + ")";
	}

	public class MemberReferenceExpression (Expression targetObject, string memberName) : Expression
	{
		public Expression TargetObject { get; } = targetObject;
		public string MemberName { get; } = memberName;
		public override IEnumerable<INode> Children => [TargetObject];
		public override object AcceptVisitor (IAstVisitor visitor, object data) => visitor.VisitMemberReferenceExpression (this, data);
		public override string ToString () => TargetObject + "." + MemberName;
	}

	public class InvocationExpression (Expression targetObject, List<Expression> arguments) : Expression
	{
		public Expression TargetObject { get; } = targetObject;
		public List<Expression> Arguments { get; } = arguments;
		public override IEnumerable<INode> Children => [TargetObject, .. Arguments];
		public override object AcceptVisitor (IAstVisitor visitor, object data) => visitor.VisitInvocationExpression (this, data);
		public override string ToString () => TargetObject + "(" + string.Join (", ", Arguments) + ")";
	}

	public class IndexerExpression (Expression targetObject, List<Expression> indexes) : Expression
	{
		public Expression TargetObject { get; } = targetObject;
		public List<Expression> Indexes { get; } = indexes;
		public override IEnumerable<INode> Children => [TargetObject, .. Indexes];
		public override object AcceptVisitor (IAstVisitor visitor, object data) => visitor.VisitIndexerExpression (this, data);
		public override string ToString () => TargetObject + "[" + string.Join (", ", Indexes) + "]";
	}

	public enum UnaryOperatorType { Minus, Plus, Not, BitNot }

	public class UnaryOperatorExpression (Expression expression, UnaryOperatorType op) : Expression
	{
		public Expression Expression { get; } = expression;
		public UnaryOperatorType Op { get; } = op;
		public override IEnumerable<INode> Children => [Expression];
		public override object AcceptVisitor (IAstVisitor visitor, object data) => visitor.VisitUnaryOperatorExpression (this, data);
	}

	public enum BinaryOperatorType
	{
		Add, Subtract, Multiply, Divide, Modulus, Equality, InEquality, LessThan, LessThanOrEqual, GreaterThan, GreaterThanOrEqual,
		LogicalAnd, LogicalOr, BitwiseAnd, BitwiseOr, ExclusiveOr
	}

	public class BinaryOperatorExpression (Expression left, BinaryOperatorType op, Expression right) : Expression
	{
		public Expression Left { get; } = left;
		public BinaryOperatorType Op { get; } = op;
		public Expression Right { get; } = right;
		public override IEnumerable<INode> Children => [Left, Right];
		public override object AcceptVisitor (IAstVisitor visitor, object data) => visitor.VisitBinaryOperatorExpression (this, data);
	}
}

namespace ICSharpCode.NRefactory.Visitors
{
	using ICSharpCode.NRefactory.Ast;

	public interface IAstVisitor
	{
		object VisitIdentifierExpression (IdentifierExpression identifierExpression, object data);
		object VisitThisReferenceExpression (ThisReferenceExpression thisReferenceExpression, object data);
		object VisitPrimitiveExpression (PrimitiveExpression primitiveExpression, object data);
		object VisitParenthesizedExpression (ParenthesizedExpression parenthesizedExpression, object data);
		object VisitMemberReferenceExpression (MemberReferenceExpression memberReferenceExpression, object data);
		object VisitInvocationExpression (InvocationExpression invocationExpression, object data);
		object VisitIndexerExpression (IndexerExpression indexerExpression, object data);
		object VisitUnaryOperatorExpression (UnaryOperatorExpression unaryOperatorExpression, object data);
		object VisitBinaryOperatorExpression (BinaryOperatorExpression binaryOperatorExpression, object data);
	}

	/// <summary>Visits each node's children; a subclass overrides the nodes it is interested in (and calls base to go on).</summary>
	public abstract class AbstractAstVisitor : IAstVisitor
	{
		protected object VisitChildren (INode node, object data)
		{
			foreach (var child in node.Children) child.AcceptVisitor (this, data);
			return null;
		}

		public virtual object VisitIdentifierExpression (IdentifierExpression identifierExpression, object data) => VisitChildren (identifierExpression, data);
		public virtual object VisitThisReferenceExpression (ThisReferenceExpression thisReferenceExpression, object data) => VisitChildren (thisReferenceExpression, data);
		public virtual object VisitPrimitiveExpression (PrimitiveExpression primitiveExpression, object data) => VisitChildren (primitiveExpression, data);
		public virtual object VisitParenthesizedExpression (ParenthesizedExpression parenthesizedExpression, object data) => VisitChildren (parenthesizedExpression, data);
		public virtual object VisitMemberReferenceExpression (MemberReferenceExpression memberReferenceExpression, object data) => VisitChildren (memberReferenceExpression, data);
		public virtual object VisitInvocationExpression (InvocationExpression invocationExpression, object data) => VisitChildren (invocationExpression, data);
		public virtual object VisitIndexerExpression (IndexerExpression indexerExpression, object data) => VisitChildren (indexerExpression, data);
		public virtual object VisitUnaryOperatorExpression (UnaryOperatorExpression unaryOperatorExpression, object data) => VisitChildren (unaryOperatorExpression, data);
		public virtual object VisitBinaryOperatorExpression (BinaryOperatorExpression binaryOperatorExpression, object data) => VisitChildren (binaryOperatorExpression, data);
	}
}
