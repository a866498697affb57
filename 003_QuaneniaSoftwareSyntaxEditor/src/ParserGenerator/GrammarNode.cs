/*
 * A tree node used to build grammar productions. NodeType holds one of the integer constants
 * declared here, and the constructor chosen decides whether Symbol or CodeData is filled. Children
 * hold the subnodes, and Reduce flattens nested sequences and choices in place. The flag
 * properties group the node types for callers.
 */
using System;
using System.Collections;

namespace QuaneniaSoftware.SyntaxEditor.ParserGenerator
{
	/// <summary>
	/// Represents a single node in the grammar hierarchy.
	/// </summary>
	internal class GrammarNode
	{
		// Fields
		internal ArrayList		Children = new ArrayList();
		internal string		CodeData;
		internal string		FailureMatchCodeData;
		/// <summary>
		/// Holds one of the constants below; IsCode, IsComment, IsOptional and Reduce all switch on
		/// this value.
		/// </summary>
		internal int			NodeType;
		internal int			ProductionPosition;
		internal Symbol		Symbol;
		internal string		SuccessfulMatchCodeData;
		
		// Node types
		internal const int EmptySet						= 1;
		internal const int Terminal						= 2;
		internal const int NonTerminal					= 3;
		internal const int Concatenation					= 4;
		internal const int Alternation						= 5;
		internal const int Iteration						= 6;
		internal const int Optional						= 7;
		internal const int UserCode						= 8;
		internal const int ParameterCode					= 9;
		internal const int ConditionCode					= 10;
		internal const int FailureMatchCode				= 11;
		internal const int SuccessfulMatchCode			= 12;
		internal const int AlternationConditionCode		= 13;
		internal const int Comment						= 14;
		/// <summary>
		/// The numbering jumps from 14 to 20. GrammarNodeName repeats every value, so a change to
		/// one list must be made in the other.
		/// </summary>
		internal const int ExpressionAdditionCondition	= 20;
		internal const int TokenAdditionCondition			= 21;
		internal const int ClearFirstSet					= 22;

		#region Constructors

		/// <summary>
		/// Initializes a new GrammarNode instance.
		/// </summary>
		internal GrammarNode(int productionPosition, int nodeType)
			: base()
		{
			this.ProductionPosition	= productionPosition;
			this.NodeType			= nodeType;
		}
		
		/// <summary>
		/// Initializes a new GrammarNode instance.
		/// </summary>
		internal GrammarNode(int productionPosition, int nodeType, Symbol symbol)
			: base()
		{
			this.ProductionPosition	= productionPosition;
			this.NodeType			= nodeType;
			this.Symbol				= symbol;
		}
		
		/// <summary>
		/// Initializes a new GrammarNode instance.
		/// </summary>
		internal GrammarNode(int productionPosition, int nodeType, string codeData)
			: base()
		{
			this.ProductionPosition	= productionPosition;
			this.NodeType			= nodeType;
			this.CodeData			= codeData;
		}

		#endregion

		#region Properties
		/// <summary>
		/// True only for the six code kinds, 8 through 13; Comment and the condition kinds 20 to 22
		/// return false.
		/// </summary>
		internal bool IsCode
		{
			get
			{
				switch (this.NodeType)
				{
					case UserCode:
					case ParameterCode:
					case ConditionCode:
					case FailureMatchCode:
					case SuccessfulMatchCode:
					case AlternationConditionCode:
						return true;
				}
				return false;
			}
		}

		internal bool IsComment
		{
			get
			{
				return this.NodeType == Comment;
			}
		}

		/// <summary>
		/// True only for Iteration and Optional.
		/// </summary>
		internal bool IsOptional
		{
			get
			{
				switch (this.NodeType)
				{
					case Iteration:
					case Optional:
						return true;
				}
				return false;
			}
		}
		#endregion

		#region Reduce Method

		/// <summary>
		/// Reduces nested nodes by flattening nested concatenations and alternations.
		/// </summary>
		/// <returns>A reduced GrammarNode instance.</returns>
		internal GrammarNode Reduce()
		{
			switch (this.NodeType)
			{
				case Concatenation:
				case Optional:
				case Iteration:
					// A child Concatenation is spliced in place: its children are inserted after
					// index i, the child is then removed, and i is decreased so the loop revisits
					// the first spliced item, which may itself be nested. For example, Concat[a,
					// Concat[b, c], d] becomes Concat[a, b, c, d]. Any other child is reduced
					// recursively.
					for (int i = 0; i < this.Children.Count; i++)
					{
						GrammarNode childNode = (GrammarNode)this.Children[i];
						if (childNode.NodeType == Concatenation)
						{
							// The insert happens before the removal, so the spliced items start at
							// index i once the old child is gone.
							this.Children.InsertRange(i + 1, (ArrayList)childNode.Children);
							this.Children.RemoveAt(i);
							i--;
						}
						else
							this.Children[i] = ((GrammarNode)this.Children[i]).Reduce();
					}
					break;
				// Only a nested Alternation is spliced here. A nested Concatenation under an
				// Alternation is reduced recursively but keeps its own node.
				case Alternation:
					for (int i = 0; i < this.Children.Count; i++)
					{
						GrammarNode childNode = (GrammarNode)this.Children[i];
						if (childNode.NodeType == this.NodeType)
						{
							this.Children.InsertRange(i + 1, (ArrayList)childNode.Children);
							this.Children.RemoveAt(i);
							i--;
						}
						else
							this.Children[i] = ((GrammarNode)this.Children[i]).Reduce();
					}
					break;
			}
			// Returns the same instance. Node types that are not listed in the switch are returned
			// without visiting their children.
			return this;
		}
		#endregion

		#region GrammarNodeName Enum

		/// <summary>
		/// Specifies the names of the grammar node types.
		/// </summary>
		public enum GrammarNodeName
		{
			/// <summary>
			/// Values match the integer constants above.
			/// </summary>
			EmptySet = 1,
			Terminal = 2,
			NonTerminal = 3,
			Concatenation = 4,
			Alternation = 5,
			Iteration = 6,
			Optional = 7,
			UserCode = 8,
			ParameterCode = 9,
			ConditionCode = 10,
			FailureMatchCode = 11,
			SuccessfulMatchCode = 12,
			AlternationConditionCode = 13,
			Comment = 14,
			ExpressionAdditionCondition = 20,
			TokenAdditionCondition = 21,
			ClearFirstSet = 22,
		}
		#endregion
	}
}
