/*
 * Builds the child rows a debugger watch tree shows for objects, arrays, enumerables and spans or
 * memory. Each value class calls GetMValue for the debuggee value and caches what it derives in
 * fields that ClearCache resets. GetSubItems returns the children as DebugVariable objects. Each
 * child's refresh delegate looks its member up again by name, or its element by flat index.
 * ComplexDebugValue filters fields and property getters through a MemberSearchPredicate, which
 * also records which kinds of members it saw, so grouping nodes for statics and non-public members
 * can be appended. Enumerables become arrays by calling a helper function in the debuggee; spans
 * and memory by evaluating ToArray, with element lists capped at 10000.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Debugging.MdbgEngine;
using ICSharpCode.NRefactory.Visitors;
using ICSharpCode.NRefactory;
using Microsoft.Debugging.CorDebug;

#nullable disable

namespace LINQPad.ExecutionModel.Debugging
{
	/// <summary>
	/// Object node: field and property children sorted by name, then optional Results View, static
	/// and non-public grouping nodes.
	/// </summary>
	class ComplexDebugValue : DebugValue
	{
		/// <summary>
		/// Null in both means a top-level node that shows public instance members and may add
		/// grouping nodes; grouping nodes pass explicit values, such as (includePublic, true) for
		/// statics or (false, includeStatic) for non-public.
		/// </summary>
		readonly bool? _includePublic, _includeStatic;

		public ComplexDebugValue(DebugProcess debugProcess, DebugVariable variable, MDbgValue mValue, Func<CancellationToken, Task<MDbgValue>> refreshFunc, bool? includePublic = default, bool? includeStatic = default) : base(debugProcess, variable, mValue.ToPermanentReference(debugProcess), refreshFunc)
		{
			_includePublic = includePublic;
			_includeStatic = includeStatic;
		}

		protected override void ClearCache()
		{
			_mFieldItems = null;
			_metaMethods = null;
		}

		MDbgValue[] _mFieldItems;

		async Task<MDbgValue[]> GetMFieldItems(CancellationToken ct, MemberSearchPredicate searchPredicate)
		{
			var mv = await GetMValue(ct);
			if (mv == null) return null;

			if (_mFieldItems == null)
			{
				try
				{
					// Non-complex values get no members. Compiler-generated names are hidden, as
					// is _scriptCancelTokenOrigin on UserQuery. When closure or
					// transparent-identifier expansion yields one name twice, only the first is
					// kept.
					_mFieldItems = !IsComplex ? Array.Empty<MDbgValue>() :
						mv.GetFields(_debugProcess.FuncEvalThread, searchPredicate)
						.ExpandTransparentIdentifiersAndClosures()
						.Where(f => !DebugExtensions.IsCompilerGeneratedIdentifier(f.Name) && (f.Name != "_scriptCancelTokenOrigin" || TypeName != "UserQuery"))
						.GroupBy(f => f.Name)
						.Select(g => g.First()).ToArray();
				}
				catch (BadImageFormatException)
				{
					// Leaves the cache null, so the next call tries the read again.
					return null;
				}
			}

			return _mFieldItems;
		}

		ClosedMethod[] _metaMethods;

		async Task<ClosedMethod[]> GetPropertyGetters(CancellationToken ct, MemberSearchPredicate searchPredicate)
		{
			var mv = await GetMValue(ct);
			if (mv == null) return null;

			// Getters are deduplicated by method name before the predicate runs, and the
			// predicate's Test is called once for each remaining getter, which sets its found
			// flags.
			if (_metaMethods == null)
				_metaMethods = !IsComplex ? Array.Empty<ClosedMethod>() :
					mv.GetPropertyGetters()
					.GroupBy(mi => mi.Method.Name)
					.Select(g => g.First())
					.Where(mi => mi.Method.Name is not ("get_QueryCancelToken" or "get_QueryInstance") || TypeName != "UserQuery")
					.Where(mi => searchPredicate.Test(mi.IsAccessible, mi.Method.IsStatic))
					.ToArray();

			return _metaMethods;
		}

		/// <summary>
		/// Used as a field child's refresh delegate: it searches the cached field list by name, so
		/// it finds nothing after the member disappears.
		/// </summary>
		async Task<MDbgValue> FindFieldItem(string name, CancellationToken ct, MemberSearchPredicate searchPredicate)
		{
			var items = await GetMFieldItems(ct, searchPredicate);
			if (items == null) return null;
			return items.FirstOrDefault(f => f.Name == name);
		}

		async Task<ClosedMethod> FindPropertyAccessor(string name, CancellationToken ct, MemberSearchPredicate searchPredicate)
		{
			var items = await GetPropertyGetters(ct, searchPredicate);
			if (items == null) return null;
			return items.FirstOrDefault(m => m.Method.Name == name);
		}

		protected override async Task<DebugVariable[]> GetSubItems(CancellationToken cancelToken)
		{
			var mv = await GetMValue(cancelToken);
			if (mv == null) return null;

			var includePublic = _includePublic ?? true;

			// With defaults, the node lists public instance members only; statics and non-public
			// members go into the grouping nodes below.
			var searchPredicate = new MemberSearchPredicate(includePublic, _includeStatic ?? false);

			var items = await GetMFieldItems(cancelToken, searchPredicate);
			if (items == null) return null;

			var fieldItems = from v in items
							 select (DebugVariable)
								 new DefaultDebugVariable(_debugProcess, v, ct => FindFieldItem(v.Name, ct, searchPredicate));

			var getters = await GetPropertyGetters(cancelToken, searchPredicate);
			if (getters == null) getters = Array.Empty<ClosedMethod>();
			var props = from m in getters
						select (DebugVariable)
							new PropertyDebugVariable(_debugProcess, m, ct => FindPropertyAccessor(m.Method.Name, ct, searchPredicate));

			var additionalItems = new List<DebugVariable>();

			// The Results View node is offered only at top level, for a parameterless
			// GetEnumerator. Prefixing "." lets both "GetEnumerator" and explicitly implemented
			// names like "System.Collections.IEnumerable.GetEnumerator" match. The LINQPad module
			// must also be found for the value.
			if (_includePublic == null && _includeStatic == null)
			{
				var getRatorMethod = mv.GetMethods().FirstOrDefault(mi => ("." + mi.Method.Name).EndsWithOrdinal(".GetEnumerator") && !mi.Method.GetParameters().Any());

				if (getRatorMethod != null && _debugProcess.GetLINQPadModule(mv.CorValue) != null)
					additionalItems.Add(new EnumerableDebugVariable(_debugProcess, mv, _refreshFunc));
			}

			// Must come after both member fetches, because StaticMembersFound is only set while
			// the predicate is tested. The statics group is offered from nodes that have not fixed
			// static-ness and are not the non-public group.
			if (_includeStatic == null && searchPredicate.IncludeStatic == false && _includePublic != false)
			{
				if (searchPredicate.StaticMembersFound)
					additionalItems.Add(new MemberAccessGroupDebugVariable(_debugProcess, mv, _refreshFunc, "Static Members", 3, _includePublic, true));
			}

			// Inside the statics group (_includeStatic true), any non-public member is enough;
			// otherwise a non-public instance member must have been seen.
			if (_includePublic == null && searchPredicate.IncludePublic == true && (searchPredicate.NonPublicMembersFound && (_includeStatic == true || searchPredicate.NonPublicInstanceMembersFound)))
				additionalItems.Add(new MemberAccessGroupDebugVariable(_debugProcess, mv, _refreshFunc, _includeStatic == true ? "Non-Public Statics" : "Non-Public Members", 4, false, _includeStatic));

			// Grouping nodes stay after the alphabetical list instead of being sorted into it.
			return props.Concat(fieldItems).OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).Concat(additionalItems).ToArray();
		}
	}

	/// <summary>
	/// Element children for arrays; a non-array value is shown as a single child at index 0.
	/// </summary>
	class ArrayDebugValue : DebugValue
	{
		public ArrayDebugValue(DebugProcess debugProcess, DebugVariable variable, MDbgValue mValue, Func<CancellationToken, Task<MDbgValue>> refreshFunc) : base(debugProcess, variable, mValue.ToPermanentReference(debugProcess), refreshFunc)
		{
		}

		protected override void ClearCache()
		{
			_cache = null;
		}

		MDbgValue[] _cache;

		/// <summary>
		/// Index is flat and row-major. The cache is sized from GetArrayCount on first use, and
		/// each element is fetched once until ClearCache.
		/// </summary>
		async Task<MDbgValue> GetMArrayItem(int index, CancellationToken ct)
		{
			var mv = await GetArray(ct);
			if (mv == null) return null;
			if (!mv.IsArrayType) return index == 0 ? mv : null;
			if (_cache != null && index >= _cache.Length) return null;
			_cache ??= new MDbgValue[mv.GetArrayCount()];
			if (_cache[index] != null) return _cache[index];
			return _cache[index] = mv.GetArrayElement(index);
		}

		/// <summary>
		/// Virtual so EnumerableDebugValue can supply a materialized array instead of the node's
		/// own value.
		/// </summary>
		public virtual Task<MDbgValue> GetArray(CancellationToken ct)
		{
			return GetMValue(ct);
		}

		protected override async Task<DebugVariable[]> GetSubItems(CancellationToken cancelToken)
		{
			// A thread not at a safe point yields a placeholder value; it is not an array type, so
			// it shows as one child.
			var mv = await GetArray(cancelToken).OnError(
				ex => ex is DebuggerUnsafePointException,
				new MDbgValue(_debugProcess.Process, "(Error)", null, "(Thread not at safe point; try stepping)"));

			if (mv == null) return Array.Empty<DebugVariable>();

			if (!mv.IsArrayType)
				return new[] { new DefaultDebugVariable(_debugProcess, mv, ct => GetMArrayItem(0, ct)) };

			var counts = mv.GetArrayCounts();

			// Row-major flattening: with counts [2,3,4], element [1,2,3] maps to 1*3*4 + 2*4 + 3 =
			// 23. Take caps the total children, not each dimension.
			if (counts.Length == 3)
				return (
					from i in Enumerable.Range(0, counts[0])
					from j in Enumerable.Range(0, counts[1])
					select new { i, j }
					).SelectMany(
					a => Enumerable.Range(0, counts[2]),
					(a, k) => (DebugVariable)new ArrayItemDebugVariable(_debugProcess, ct => GetMArrayItem(a.i * counts[1] * counts[2] + a.j * counts[2] + k, ct), new[] { a.i, a.j, k })
					).Take(10000).ToArray();

			// With counts [3,5], element [2,1] maps to 2*5 + 1 = 11.
			if (counts.Length == 2)
				return Enumerable.Range(0, counts[0])
					.SelectMany(
					i => Enumerable.Range(0, counts[1]),
					(i, j) => (DebugVariable)new ArrayItemDebugVariable(_debugProcess, ct => GetMArrayItem(i * counts[1] + j, ct), new[] { i, j })
					).Take(10000).ToArray();

			var count = mv.GetArrayCount();

			return Enumerable.Range(0, Math.Min(10000, count))
				.Select(i => (DebugVariable)new ArrayItemDebugVariable(_debugProcess, ct => GetMArrayItem(i, ct), new[] { i }))
				.ToArray();
		}
	}

	/// <summary>
	/// Results View node: the enumerable is converted to an array in the debuggee and then browsed
	/// like an array.
	/// </summary>
	class EnumerableDebugValue : ArrayDebugValue
	{
		public EnumerableDebugValue(DebugProcess debugProcess, DebugVariable variable, MDbgValue mValue, Func<CancellationToken, Task<MDbgValue>> refreshFunc) : base(debugProcess, variable, mValue, refreshFunc)
		{
		}

		protected override void PopulateEagerProps(MDbgValue mValue, bool update)
		{
			// Calls the base with null instead of the enumerable itself, then marks the node
			// expandable as an array whenever a value exists.
			base.PopulateEagerProps(null, update);
			InError = false;
			IsArray = mValue != null;
		}

		protected override void ClearCache()
		{
			base.ClearCache();
			_array = null;
		}

		MDbgValue _array;

		public override async Task<MDbgValue> GetArray(CancellationToken ct)
		{
			// A cached array is reused; error placeholders returned below are not cached, so a
			// later call evaluates again.
			if (_array != null) return _array;
			var enumerableObject = await base.GetArray(ct);
			if (enumerableObject == null) return null;
			var linqPadModule = _debugProcess.GetLINQPadModule(enumerableObject.CorValue, metadataOnly: false);
			if (linqPadModule == null) return null;
			var func = _debugProcess.Process.ResolveFunctionName(linqPadModule, "LINQPad.ExecutionModel.Debugging.DebugUtil", "ToArray");
			if (func == null) return null;
			CorValue result;
			// No evaluation object means nothing can be shown; not being at a safe point returns a
			// placeholder instead of calling into the debuggee.
			using (var eval = _debugProcess.CreateEval("Get Results View Items", ct, false, false, true))
			{
				if (eval == null) return null;
				if (!eval.IsSafe) return new MDbgValue(_debugProcess.Process, "(Unavailable)", null, "Cannot evaluate - not at safe point");
				var args = new[] { enumerableObject.CorValue };
				try
				{
					eval.CorEval.CallFunction(func.CorFunction, args);
				}
				catch (COMException ex)
				{
					return new MDbgValue(_debugProcess.Process, "(Error)", null, ex.Message);
				}
				var task = eval.Await();
				// When the wait fails, a CrossThreadTimeoutException inside a faulted task is
				// reported as needing all threads to run; anything else as a plain timeout.
				if (!await task.OnTimeout(false))
					return new MDbgValue(_debugProcess.Process, "(Error)", null, task.IsFaulted && task.Exception.InnerException is CrossThreadTimeoutException ? "(Requires all threads to run)" : "(Timed out)");

				result = eval.CorEval.Result;
			}

			if (result == null) return null;

			// Only a successful result is cached, converted with ToPermanentReference like the
			// values the constructors store.
			return _array = new MDbgValue(_debugProcess.Process, "(Error)", result, null).ToPermanentReference(_debugProcess);
		}
	}

	class SpanOrMemoryDebugValue : DebugValue
	{
		public const int MaxArrayItems = 10000;

		public SpanOrMemoryDebugValue(DebugProcess debugProcess, DebugVariable variable, MDbgValue mValue, Func<CancellationToken, Task<MDbgValue>> refreshFunc) : base(debugProcess, variable, mValue.ToPermanentReference(debugProcess), refreshFunc)
		{
		}

		MDbgValue _array;
		MDbgValue[] _cache;

		protected override void ClearCache()
		{
			_cache = null;
			_array = null;
		}

		/// <summary>
		/// Evaluates "this.ToArray()" with the span or memory as this. Cancellation returns null
		/// uncached; other failures are cached as an error value until ClearCache.
		/// </summary>
		async Task<MDbgValue> GetArray(CancellationToken ct)
		{
			if (_array != null) return _array;

			var spanOrMemory = await GetMValue(ct);
			if (spanOrMemory == null) return null;

			try
			{
				var toArrayNode = ExpressionEvaluator.Parse("this.ToArray()", SupportedLanguage.CSharp);
				return _array = ExpressionEvaluator.Evaluate(toArrayNode, _debugProcess, Array.Empty<string>(), ct, null, new TypedValue(_debugProcess.ActiveFrameAppDomain, spanOrMemory));
			}
			catch (OperationCanceledException)
			{
				return null;
			}
			catch (Exception ex)
			{
				return _array = new MDbgValue(_debugProcess.Process, "(Error)", null, ex.Message)
					.ToPermanentReference(_debugProcess);
			}
		}

		/// <summary>
		/// Same lookup as ArrayDebugValue.GetMArrayItem, but over the ToArray result.
		/// </summary>
		private async Task<MDbgValue> GetMArrayItem(int index, CancellationToken ct)
		{
			var mv = await GetArray(ct);
			if (mv == null) return null;
			if (!mv.IsArrayType) return index == 0 ? mv : null;
			if (_cache != null && index >= _cache.Length) return null;
			_cache ??= new MDbgValue[mv.GetArrayCount()];
			if (_cache[index] != null) return _cache[index];
			return _cache[index] = mv.GetArrayElement(index);
		}

		protected override async Task<DebugVariable[]> GetSubItems(CancellationToken cancelToken)
		{
			var mv = await GetArray(cancelToken).OnError(
					ex => ex is DebuggerUnsafePointException,
					new MDbgValue(_debugProcess.Process, "(Error)", null, "(Thread not at safe point; try stepping)"));

			if (mv == null) return Array.Empty<DebugVariable>();

			if (!mv.IsArrayType)
				return new[] { new DefaultDebugVariable(_debugProcess, mv, ct => GetMArrayItem(0, ct)) };

			var count = mv.GetArrayCount();

			return Enumerable.Range(0, Math.Min(MaxArrayItems, count))
				.Select(i => new ArrayItemDebugVariable(_debugProcess, ct => GetMArrayItem(i, ct), new[] { i }) as DebugVariable)
				.ToArray();
		}
	}

	/// <summary>
	/// Derives from OperationCanceledException, so handlers for cancellation, such as the one in
	/// SpanOrMemoryDebugValue.GetArray, also catch it.
	/// </summary>
	[Serializable]
	class DebugValueUnavailableException : OperationCanceledException
	{
		public DebugValueUnavailableException(string msg) : base(msg)
		{
		}
	}

	/// <summary>
	/// Filters members by public and static flags, where null accepts both. Test records what it
	/// saw even for members it rejects.
	/// </summary>
	class MemberSearchPredicate
	{
		public readonly bool? IncludePublic, IncludeStatic;

		public bool NonPublicMembersFound { get; private set; }
		public bool StaticMembersFound { get; private set; }
		public bool NonPublicInstanceMembersFound { get; private set; }

		public MemberSearchPredicate(bool? includePublic, bool? includeStatic)
		{
			IncludePublic = includePublic;
			IncludeStatic = includeStatic;
		}

		public bool Test(bool isPublic, bool isStatic)
		{
			// Example: with IncludePublic true, Test(false, false) sets NonPublicMembersFound and
			// NonPublicInstanceMembersFound, then returns false.
			if (!isPublic) NonPublicMembersFound = true;
			if (isStatic) StaticMembersFound = true;
			if (!isPublic && !isStatic) NonPublicInstanceMembersFound = true;

			if (IncludePublic != null && isPublic != IncludePublic.Value) return false;
			if (IncludeStatic != null && isStatic != IncludeStatic.Value) return false;

			return true;
		}
	}

	abstract class DebugVariable
	{
		protected readonly DebugProcess _debugProcess;
		public readonly string Name;

		public bool IsMeta { get; protected set; }

		public bool HasSideEffects { get; protected set; }
		public bool TimedOut { get; protected set; }

		/// <summary>
		/// Two hex digits of the type key, then the instance key: a DefaultDebugVariable named
		/// "Count" sorts as "01Count".
		/// </summary>
		public string SortKey => TypeSortKey.ToString("X2") + InstanceSortKey;
		public abstract bool IsSynchronous { get; }
		public IDebugProcess DebugProcess => _debugProcess;

		public abstract Task<DebugValue> GetValueSafe(CancellationToken cancelToken);

		public abstract byte TypeSortKey { get; }
		public abstract string InstanceSortKey { get; }

		protected DebugVariable(DebugProcess debugProcess, string name)
		{
			_debugProcess = debugProcess;
			Name = name;
		}

		/// <summary>
		/// Builds a value node whose text is the message prefixed with "Error - ".
		/// </summary>
		protected DebugValue Error(string msg) => new DebugValue(_debugProcess, this, "Error - " + msg);
	}

	/// <summary>
	/// A variable whose value exists up front: GetValueSafe ignores the token and returns the same
	/// completed task, null until SetDebugValue runs.
	/// </summary>
	abstract class SyncDebugVariable : DebugVariable
	{
		public sealed override bool IsSynchronous => true;

		public override Task<DebugValue> GetValueSafe(CancellationToken cancelToken) => _debugValue;

		protected void SetDebugValue(DebugValue debugValue)
		{
			_debugValue = Task.FromResult(debugValue);
		}

		protected SyncDebugVariable(DebugProcess debugProcess, string name) : base(debugProcess, name)
		{
		}

		private Task<DebugValue> _debugValue;
	}

	class DefaultDebugVariable : SyncDebugVariable
	{
		public override byte TypeSortKey => 1;
		public override string InstanceSortKey => Name;

		public DefaultDebugVariable(DebugProcess debugProcess, MDbgValue mValue, Func<CancellationToken, Task<MDbgValue>> refreshFunc) : base(debugProcess, mValue.Name)
		{
			// The value is created in the constructor, so each child's DebugValue exists as soon
			// as GetSubItems builds its array.
			SetDebugValue(DebugValue.Create(debugProcess, this, mValue, refreshFunc));
		}
	}
}
