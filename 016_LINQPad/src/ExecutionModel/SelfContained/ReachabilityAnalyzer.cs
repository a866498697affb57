/*
 * Works out which units of the embedded blocks a compilation actually uses. Run first sorts every
 * interesting node of every syntax tree by its mapped path: nodes whose path belongs to no block
 * become roots, and the rest are grouped under the unit at their line. It then seeds the kept set
 * with Statements units, Load-block hooks and whatever the roots reference. After that it drains a
 * queue so that each newly kept unit's own nodes mark what they reference. A symbol is turned into
 * units by expanding it to related definitions and walking out through its containers until a
 * declaration maps into a block. Unqualified names in followed embedded code also record the
 * namespace they depend on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using LINQPad;

namespace LINQPad.ExecutionModel.SelfContained;

/// <summary>
/// Figures out which units of the embedded blocks are actually referenced from the host code
/// (directly, transitively, or as hooks in loaded blocks) and marks those units as kept.
/// </summary>
internal class ReachabilityAnalyzer
{
	/// <summary>
	/// Line and Column are the zero-based start of the identifier's mapped span, and Namespace is
	/// the display string of the type's containing namespace.
	/// </summary>
	public record QualifiableName (EmbeddedBlock Block, int Line, int Column, string Identifier, string Namespace);
	
	readonly Compilation _compilation;
	readonly EmbeddedBlock[] _blocks;
	
	// keyed by both the file path and the merge path of each block, case-insensitively,
	// since the mapped paths that nodes point at may differ in casing from the block's own path
	readonly Dictionary<string, EmbeddedBlock> _blockByPath = new Dictionary<string, EmbeddedBlock>(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<SyntaxTree, SemanticModel> _models = new Dictionary<SyntaxTree, SemanticModel>();
	/// <summary>
	/// Only units with at least one interesting node get an entry; a kept unit without an entry is
	/// kept but follows nothing.
	/// </summary>
	readonly Dictionary<Unit, List<SyntaxNode>> _nodesByUnit = new Dictionary<Unit, List<SyntaxNode>>();
	/// <summary>
	/// Empty results are cached too, so a symbol declared outside every block is resolved only
	/// once.
	/// </summary>
	readonly Dictionary<ISymbol, Unit[]> _unitsBySymbol = new Dictionary<ISymbol, Unit[]>(SymbolEqualityComparer.Default);
	/// <summary>
	/// A unit is enqueued at most once, because Mark returns early for units already kept.
	/// </summary>
	readonly Queue<Unit> _queue = new Queue<Unit>();
	readonly List<SyntaxNode> _roots = new List<SyntaxNode>();
	public readonly List<QualifiableName> QualifiableNames = new List<QualifiableName>();
	
	public ReachabilityAnalyzer (Compilation compilation, IEnumerable<EmbeddedBlock> blocks)
	{
		_compilation = compilation;
		// Copied to an array because the blocks are enumerated several times.
		_blocks = blocks.ToArray();
		
		foreach (var block in _blocks)
			_blockByPath[block.FilePath] = _blockByPath[block.MergePath] = block;
	}
	
	public void Run(CancellationToken cancelToken)
	{
		// every interesting node that isn't part of an embedded block (ie host code) is a root;
		// the others are grouped by the unit they belong to
		foreach (var tree in _compilation.SyntaxTrees)
		{
			// DescendantNodes visits nested expressions separately, so in a.b.c each
			// sub-expression and name is asked about on its own.
			foreach (var node in tree.GetRoot(cancelToken).DescendantNodes())
			{
				if (!IsInteresting(node))
					continue;

				// The mapped span follows #line directives, so merged embedded code reports its
				// block's path and line rather than the tree's own.
				var span = node.GetLocation().GetMappedLineSpan();

				// A node inside a block but on a line no unit covers is neither a root nor
				// followed.
				if (BlockFor(span.Path) is not { } block)
					_roots.Add(node);
				else if (block.FindUnitAtLine(span.StartLinePosition.Line) is { } unit)
				{
					if (!_nodesByUnit.TryGetValue(unit, out var list))
						_nodesByUnit[unit] = list = new List<SyntaxNode>();

					list.Add(node);
				}
			}
		}

		// seed: every Statements unit, and every hook defined in a Load block
		foreach (var block in _blocks)
		foreach (var unit in block.Units)
			if (unit.Kind == UnitKind.Statements || (unit.IsHook && block.Kind == BlockKind.Load))
				Mark(unit);
		
		// find units that host nodes reference
		foreach (var node in _roots)
		{
			cancelToken.ThrowIfCancellationRequested();
			// isRoot enables the unbound-name fallback and skips import recording.
			MarkReferences(node, isRoot: true);
		}

		// worklist: now pull in whatever everything used so far references
		while (_queue.Count > 0)
		{
			cancelToken.ThrowIfCancellationRequested();

			var unit = _queue.Dequeue();
			
			// Units kept by seeding or through the parent chain may have no nodes at all.
			if (_nodesByUnit.TryGetValue(unit, out var nodes))
				foreach (var node in nodes)
					MarkReferences(node, false);
		}
	}
	
	EmbeddedBlock BlockFor (string mappedPath)
	{
		// An empty mapped path never matches a block, so such nodes count as host code.
		if (string.IsNullOrEmpty(mappedPath))
			return null;

		// else try the full path - GetFullPath handles "sub/../dir"
		if (_blockByPath.TryGetValue(mappedPath, out var block) || Util.Try<string>(() => Path.GetFullPath(mappedPath), (string)null, false) is { } other && _blockByPath.TryGetValue(other, out block))
			return block;

		return null;
	}
	
	SemanticModel ModelFor (SyntaxTree tree)
	{
		if (!_models.TryGetValue(tree, out var model))
			_models[tree] = model = _compilation.GetSemanticModel(tree);

		return model;
	}
		
	// nodes worth asking "what does this reference" about
	static bool IsInteresting (SyntaxNode node) => node switch
	{
		ExpressionSyntax => true,
		AttributeSyntax => true,
		ConstructorInitializerSyntax => true,
		PrimaryConstructorBaseTypeSyntax => true,
		QueryClauseSyntax => true,
		SelectOrGroupClauseSyntax => true,
		OrderingSyntax => true,
		ForEachStatementSyntax => true,
		ForEachVariableStatementSyntax => true,
		_ => false
	};
	
	void MarkReferences (SyntaxNode node, bool isRoot)
	{
		var model = ModelFor(node.SyntaxTree);
		// Records whether any symbol was found, because the name fallback below applies only when
		// nothing bound.
		var any = false;

		foreach (var symbol in SymbolsOf(node, model))
		{
			// Nulls come from info objects whose optional members are absent, such as a foreach
			// without a Dispose method.
			if (symbol is null)
				continue;

			any = true;

			foreach (var unit in UnitsFor(symbol))
				Mark(unit);
		}
		
		if (node is not SimpleNameSyntax name)
			return;

		// a name in host code that resolves to nothing: fall back to the units of that name
		if (!any && isRoot)
			foreach (var block in _blocks)
			foreach (var unit in block.UnitsNamed(name.Identifier.ValueText))
				Mark(unit);
		
		// a name in embedded code - might need a namespace import or qualification
		if (!isRoot)
			RecordImportDependency(name, model);
	}

	// marks the unit plus its parent chain, and queues it so that its own references get followed
	void Mark (Unit unit)
	{
		// A null parent ends the recursion, and an Excluded unit stops it without marking the
		// units above.
		if (unit == null || unit.Kept || unit.Excluded)
			return;

		unit.Kept = true;
		// The parent is queued as well, so its own nodes get followed.
		Mark(unit.Parent);
		_queue.Enqueue(unit);
	}
	
	// memoized since the queue pass re-asks it a lot
	IEnumerable<Unit> UnitsFor (ISymbol symbol)
	{
		if (_unitsBySymbol.TryGetValue(symbol, out var cached))
			return cached;

		var list = new List<Unit>();

		foreach (var s in Expand(symbol))
			Resolve(s, list);

		// Distinct is needed because a symbol and its expansions, or the parts of a partial, often
		// map to the same unit.
		return _unitsBySymbol[symbol] = list.Distinct().ToArray();
	}

	// the original definition, plus the extension method it's reduced from, its partial parts and its associated symbol
	static IEnumerable<ISymbol> Expand (ISymbol symbol)
	{
		// OriginalDefinition turns a constructed member such as Box<int>.Get into its generic
		// definition, which carries the declaring syntax.
		var def = symbol.OriginalDefinition ?? symbol;
		yield return def;

		switch (def)
		{
			case IMethodSymbol m:
				// A call like x.Foo() binds to the reduced form, and the static method it came
				// from holds the declaration.
				if (m.ReducedFrom is { } from)
					yield return from.OriginalDefinition;

				if (m.PartialImplementationPart is { } methodPart)
					yield return methodPart;
				if (m.PartialDefinitionPart is { } methodDef)
					yield return methodDef;

				// For an accessor this is the property or event, so using get_X also keeps the
				// unit declaring X.
				if (m.AssociatedSymbol is { } accessor)
					yield return accessor;
				break;

			case IPropertySymbol p:
				if (p.PartialImplementationPart is { } propertyPart)
					yield return propertyPart;
				if (p.PartialDefinitionPart is { } propertyDef)
					yield return propertyDef;

				break;
		}
	}

	// walks out through the containing symbols until one is declared inside an embedded block
	void Resolve (ISymbol symbol, List<Unit> into)
	{
		// A metadata symbol has no declaring syntax, so the loop climbs through its type and
		// namespaces and stops before the global namespace with nothing added.
		for (var s = symbol; s is not null and not INamespaceSymbol { IsGlobalNamespace: true }; s = s.ContainingSymbol)
		{
			var found = false;

			// A symbol with several declarations, such as a partial type, adds every matching
			// unit.
			foreach (var location in s.DeclaringSyntaxReferences)
			{
				var span = location.SyntaxTree.GetMappedLineSpan(location.Span);

				if (BlockFor(span.Path) is { } block && block.FindUnitAtLine(span.StartLinePosition.Line) is { } unit)
				{
					into.Add(unit);
					found = true;
				}
			}

			// The first level with a hit wins, and outer containers are reached only through
			// Mark's parent chain.
			if (found)
				return;
		}
	}

	/// <summary>
	/// Each kind uses its own semantic-model query because GetSymbolInfo misses implicitly called
	/// members such as GetEnumerator, Deconstruct and query operators.
	/// </summary>
	static IEnumerable<ISymbol> SymbolsOf (SyntaxNode node, SemanticModel model) => node switch
	{
		ForEachStatementSyntax forEach => ForEachSymbols(model.GetForEachStatementInfo(forEach)),
		ForEachVariableStatementSyntax deconstruct => ForEachSymbols(model.GetForEachStatementInfo(deconstruct))
			.Concat(DeconstructionSymbols(model.GetDeconstructionInfo(deconstruct))),
		QueryClauseSyntax clause => QueryClauseSymbols(model.GetQueryClauseInfo(clause)),
		SelectOrGroupClauseSyntax sog => All(model.GetSymbolInfo(sog)),
		OrderingSyntax ordering => All(model.GetSymbolInfo(ordering)),
		AttributeSyntax attribute => All(model.GetSymbolInfo(attribute)),
		ConstructorInitializerSyntax initializer => All(model.GetSymbolInfo(initializer)),
		PrimaryConstructorBaseTypeSyntax baseTypeDefn => All(model.GetSymbolInfo(baseTypeDefn)),
		ExpressionSyntax expr => ExpressionSymbols(expr, model),
		_ => Array.Empty<ISymbol>()
	};

	/// <summary>
	/// CastInfo gives the Cast method for a typed range variable like "from int x in list", and
	/// OperationInfo gives the operator method a clause calls.
	/// </summary>
	static IEnumerable<ISymbol> QueryClauseSymbols (QueryClauseInfo info) => All(info.CastInfo).Concat(All(info.OperationInfo));

	static IEnumerable<ISymbol> ExpressionSymbols (ExpressionSyntax e, SemanticModel model)
	{
		foreach (var symbol in All(model.GetSymbolInfo(e)))
			yield return symbol;

		switch (e)
		{
			// Any of these members may be null, and MarkReferences skips those.
			case AwaitExpressionSyntax aw when model.GetAwaitExpressionInfo(aw) is var info:
				yield return info.GetAwaiterMethod;
				yield return info.GetResultMethod;
				yield return info.IsCompletedProperty;
				break;

			// deconstruction, eg the Deconstruct method in "var (id, name) = x"
			case AssignmentExpressionSyntax { Left: TupleExpressionSyntax or DeclarationExpressionSyntax } assignment:
				foreach (var symbol in DeconstructionSymbols(model.GetDeconstructionInfo(assignment)))
					yield return symbol;
				break;
			
			// collection initializers: the Add method that each element calls
			case InitializerExpressionSyntax init when init.IsKind(SyntaxKind.CollectionInitializerExpression):
				foreach (var element in init.Expressions)
					foreach (var symbol in All(model.GetCollectionInitializerSymbolInfo(element)))
						yield return symbol;
				break;
		}

		// conversions don't show up in the symbol info, so ask for the conversion's method
		var typeInfo = model.GetTypeInfo(e);

		// Only expressions whose converted type differs from their own type are checked; built-in
		// conversions have no method and yield nothing.
		if (typeInfo.Type is not null && typeInfo.ConvertedType is not null && !SymbolEqualityComparer.Default.Equals(typeInfo.Type, typeInfo.ConvertedType))
		{
			IMethodSymbol? conversion = null;

			try
			{
				// An ArgumentException leaves conversion null, so the symbols already yielded
				// still count.
				conversion = model.GetConversion(e).MethodSymbol;
			}
			catch (ArgumentException)
			{
			}

			if (conversion is not null)
				yield return conversion;
		}
	}

	/// <summary>
	/// The array can hold nulls, which MarkReferences filters out.
	/// </summary>
	static IEnumerable<ISymbol> ForEachSymbols (ForEachStatementInfo info) =>
		new ISymbol[] { info.GetEnumeratorMethod, info.MoveNextMethod, info.CurrentProperty, info.DisposeMethod, info.ElementConversion.MethodSymbol, info.CurrentConversion.MethodSymbol };

	static IEnumerable<ISymbol> DeconstructionSymbols (DeconstructionInfo info)
	{
		if (info.Method is not null)
			yield return info.Method;

		foreach (var nested in info.Nested)
			foreach (var symbol in DeconstructionSymbols(nested))
				yield return symbol;
	}

	/// <summary>
	/// Candidates are included so that an ambiguous or failed binding still keeps every overload it
	/// might mean.
	/// </summary>
	static IEnumerable<ISymbol> All (SymbolInfo info) => info.Symbol is null ? info.CandidateSymbols : info.CandidateSymbols.Prepend(info.Symbol);

	// records unqualified names in embedded blocks that depend on a namespace: top-level types, and reduced extension methods
	void RecordImportDependency (SimpleNameSyntax name, SemanticModel model)
	{
		var symbol = model.GetSymbolInfo(name).Symbol;

		// Only the leftmost part of a dotted name can depend on an import, except an extension
		// method called on a receiver, whose namespace must still be imported.
		if (IsQualified(name) && symbol is not IMethodSymbol { ReducedFrom: not null })
			return;

		// The identifier's span is used, so type arguments after the name don't shift the recorded
		// position.
		var span = name.SyntaxTree.GetMappedLineSpan(name.Identifier.Span);

		if (BlockFor(span.Path) is not { } block)
			return;

		// the namespace of a non-nested type, so that the name can be qualified
		if (symbol is INamedTypeSymbol && symbol.ContainingType is null && symbol.ContainingNamespace is { IsGlobalNamespace: false })
			QualifiableNames.Add(new(block, span.StartLinePosition.Line, span.StartLinePosition.Character, name.Identifier.ValueText, symbol.ContainingNamespace.ToDisplayString()));

		// the namespace a reduced extension method is defined in
		else if (symbol is IMethodSymbol { ReducedFrom.ContainingType.ContainingNamespace: { IsGlobalNamespace: false } reduced })
			block.ExtensionNamespacesNeeded.Add(reduced.ToDisplayString());
	}

	/// <summary>
	/// The left part of a dotted name returns false, since only the name after a dot, an alias
	/// qualifier or "?." is already qualified.
	/// </summary>
	static bool IsQualified (SimpleNameSyntax name) => name.Parent switch
	{
		QualifiedNameSyntax q => q.Right == name,
		MemberAccessExpressionSyntax m => m.Name == name,
		AliasQualifiedNameSyntax a => a.Name == name,
		MemberBindingExpressionSyntax => true, // foo?.Bar
		_ => false
	};
}
