/*
 * Extension helpers that let a debugger UI inspect values in a paused debuggee by reading fields
 * and methods up a class hierarchy, walking array elements, flattening compiler-generated
 * closures, state machines and transparent identifiers into source-level names, and building
 * display strings. Display strings come from one of three routes: reinterpreting the raw bytes of
 * well-known structs, reading primitives directly, or func-evaluating ToString inside the
 * debuggee, which needs a safe point, a handle or boxed copy, and a timeout.
 * IsPrettyStringSynchronous reports the cases GetPrettyString can answer without a func-eval. The
 * static DisableIdentifierExpansion flag is read on every call to the identifier-expansion
 * helpers, so changing it takes effect immediately.
 */
using ClrDebug;
using ICSharpCode.NRefactory.MetaData;
using LINQPad.ExecutionModel.Debugging;
using Microsoft.Debugging.CorDebug;
using Microsoft.Debugging.CorMetadata;
using Microsoft.Debugging.MdbgEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LINQPad.ExecutionModel.Debugging
{
	internal static class DebugExtensions
	{
		/// <summary>
		/// When set, compiler-generated identifiers are neither expanded nor treated as compiler-generated.
		/// </summary>
		public static bool DisableIdentifierExpansion = false;

		/// <summary>
		/// Removes the namespace from a type name.
		/// </summary>
		private static readonly Regex _stripNSRegEx;
		static DebugExtensions()
		{
			// Matches each dotted run of word characters separately, so generic arguments are
			// stripped too, e.g. "System.Collections.Generic.List`1[System.Int32]" matches
			// "System.Collections.Generic.List" and "System.Int32".
			_stripNSRegEx = new Regex(@"\w+(\.\w+)+", RegexOptions.Compiled);
			// Matches a backtick plus its arity digits, so "List`1" becomes "List".
			_stripTypeParamNumber = new Regex(@"`\d+", RegexOptions.Compiled);
		}
		public static string StripNamespaces(this string typeName)
		{
			// Keeps only the text after the last dot of each match, turning the example above into
			// "List`1[Int32]"; text outside matches, such as backticks and brackets, is kept.
			return _stripNSRegEx.Replace(typeName, m => m.Value.Contains('.') ? m.Value.Substring(m.Value.LastIndexOf('.') + 1) : m.Value);
		}

		private static readonly Regex _stripTypeParamNumber;

		public static string StripTypeParamNumbers(this string input)
		{
			return _stripTypeParamNumber.Replace(input, "");
		}

		/// <summary>
		/// Non-complex values yield an empty array; otherwise the type arguments come from the
		/// dereferenced value's exact type, so a List&lt;int&gt; yields one CorType for Int32.
		/// </summary>
		public static CorType[] GetTypeParameters(this MDbgValue mv)
		{
			if (!mv.IsComplexType)
				return new CorType[0];
			CorValue cv = mv.CorValue.Dereference();

			if (cv == null)
				throw new MDbgValueException("null value");

			mv = mv.Unbox();

			return cv.ExactType.TypeParameters.Cast<CorType>().ToArray();
		}

		/// <summary>
		/// Gets fields from the given value, including private fields.
		/// </summary>
		/// <param name="searchPredicate">A predicate which can be used to determine if a field gets passed. If it returns false, the field will not be shown.</param>
		public static IEnumerable<MDbgValue> GetFields(this MDbgValue mv, MDbgThread staticEvalThread, MemberSearchPredicate searchPredicate = null)
		{
			CorValue cv = mv.CorValue.Dereference();
			if (cv == null) throw new MDbgValueException("null value");

			cv = cv.Unbox();

			// Non-object values produce a single placeholder entry carrying an error message
			// instead of throwing.
			if (!(cv.Raw is ICorDebugObjectValue))
			{
				yield return new MDbgValue(mv.Process, "(Error)", null, "Unable to get fields");
				yield break;
			}

			CorObjectValue ov = cv.CastToObjectValue();
			var ct = ov.ExactType;
			CorFrame staticFrame = null;
			// Static fields need a managed frame to evaluate in, so the walk goes up from the
			// current frame to the first managed one; without one, every static field is skipped.
			if (staticEvalThread != null && staticEvalThread.HaveCurrentFrame)
			{
				var frame = staticEvalThread.CurrentFrame;
				while (frame != null && !frame.IsManaged) frame = frame.NextUp;
				if (frame != null) staticFrame = frame.CorFrame;
			}

			CorClass cls = ov.Class;
			// Each pass reads fields declared by one class, then moves to the base type, so
			// base-class fields follow derived ones and a name may appear more than once.
			while (true) // for each class in the hierarchy
			{
				var metadataModule = mv.Process.Modules.Lookup(cls.Module);
				var metadataType = metadataModule.Importer.GetType(cls.Token);

				foreach (MetadataFieldInfo fieldInfo in metadataType.GetFields())
				{
					CorValue value = null;
					try
					{
						if (fieldInfo.IsLiteral) continue; // no good way to get this value

						// Because && binds tighter than ||, a field counts as public if it is
						// declared public or its module's assembly is a query assembly file, which
						// lets the predicate show private members of the user's own code.
						var isPublic = fieldInfo.IsPublic || cls.Module.Assembly != null && QueryCompiler.IsQueryAssemblyFile(cls.Module.Assembly.Name);

						if (fieldInfo.IsStatic)
						{
							if (staticFrame == null) continue;
							if (fieldInfo.Name.StartsWith("CS$")) continue;
							if (searchPredicate != null && !searchPredicate.Test(isPublic, true)) continue;

							value = ct.GetStaticFieldValue(fieldInfo.MetadataToken, staticFrame);
						}
						else
						{
							// The predicate's second argument tells it whether the field is
							// static.
							if (searchPredicate != null && !searchPredicate.Test(isPublic, false)) continue;
							value = ov.GetFieldValue(cls, fieldInfo.MetadataToken);
						}
					}
					catch (COMException) { } // field not available - we'll fall through with null

					// Reached on success and when a COMException left value null, so an unreadable
					// field is still listed, just without a value.
					yield return new MDbgValue(mv.Process, fieldInfo.Name, value);
				}

				ct = ct.Base;
				if (ct == null) break;
				cls = ct.Class;
			}
		}

		/// <summary>
		/// Gets all property getters from the given value.
		/// </summary>
		public static IEnumerable<ClosedMethod> GetPropertyGetters(this MDbgValue mv)
		{
			// Uses a 3000 timeout for property evaluation instead of the GetMethods default of
			// 5000; a parameterless get_Item is still kept.
			return GetMethods(mv, 3000).Where(mi => mi.Method.Name.StartsWith("get_")
				&& (mi.Method.Name != "get_Item" || !mi.Method.GetParameters().Any()));
			// the get_Item check is there because dictionaries etc have an indexer property. We don't want this at the top-level
		}

		/// <summary>
		/// Gets all methods from the given value.
		/// </summary>
		public static IEnumerable<ClosedMethod> GetMethods(this MDbgValue mv, int funcEvalTimeout = 5000)
		{
			// The null check is deferred to the first enumeration; non-object values then end the
			// sequence silently, unlike GetFields, which yields an error entry.
			CorValue cv = mv.CorValue?.Dereference();
			if (cv == null) throw new MDbgValueException("Methods unavailable");

			cv = cv.Unbox();

			if (!(cv.Raw is ICorDebugObjectValue))
				yield break;

			CorObjectValue ov = cv.CastToObjectValue();

			var ct = ov.ExactType;

			CorClass cls = ov.Class;
			while (true) // for each class in the hierarchy
			{
				var metadataModule = mv.Process.Modules.Lookup(cls.Module);
				var metadataType = metadataModule.Importer.GetType(cls.Token);

				foreach (MetadataMethodInfo methInfo in metadataType.GetMethods())
				{
					var isPublic = methInfo.IsPublic || cls.Module.Assembly != null && QueryCompiler.IsQueryAssemblyFile(cls.Module.Assembly.Name);
					// Each method is paired with the exact type of the hierarchy level it was
					// found on, so inherited methods are closed over their base type's type
					// arguments.
					yield return new ClosedMethod(mv, methInfo, ct, isPublic) { FuncEvalTimeout = funcEvalTimeout };
				}

				ct = ct.Base;
				if (ct == null) break;
				cls = ct.Class;
			}
		}

		public static async Task<CorValue> Box(this CorValue cv, DebugProcess debugProcess, CancellationToken cancelToken)
		{
			// Reference values need no boxing and are returned unchanged.
			if (cv.CastToReferenceValue() != null) return cv;
			// otherwise it's a generic value.

			var rawValue = cv.CastToGenericValue().GetValueAsByteArray(); // okay to use here (not for primitives)
			cancelToken.ThrowIfCancellationRequested();

			// Boxing is done by func-eval: allocate a new object of the value's class without
			// running a constructor, then copy the saved bytes into its unboxed storage.
			using (var eval = debugProcess.CreateEval("Box", cancelToken))
			{
				// Returns null when no eval can be created, when it does not finish within the
				// 1000 wait, or when it yields no result.
				if (eval == null) return null;

				// Object values supply their own class; a primitive's element type is mapped to
				// the matching mscorlib type to find the class.
				var cls = cv.Raw is ICorDebugObjectValue ? cv.CastToObjectValue().Class : DebugType.CreateFromType(debugProcess.ActiveFrameAppDomain.Mscorlib, DebugType.CorElementTypeToManagedType(cv.Type)).CorType.Class;
				eval.CorEval.NewParameterizedObjectNoConstructor(cls, cv.ExactType.TypeParameters.Cast<CorType>().ToArray());

				if (!await eval.Await(1000)) return null;
				if (eval.CorEval.Result == null) return null;

				var deref = eval.CorEval.Result.Dereference();
				deref.Unbox().CastToGenericValue().SetValueAsByteArray(rawValue); // okay to use here (not for primitives)

				return eval.CorEval.Result;
			}
		}

		public static bool IsSimpleValueType(this CorElementType t)
		{
			// The modifier bit is known to be set here, so XOR clears it before the range test.
			if (t.HasFlag(CorElementType.ELEMENT_TYPE_MODIFIER)) t ^= CorElementType.ELEMENT_TYPE_MODIFIER;

			return t >= CorElementType.Boolean && t <= CorElementType.R8;
		}

		public static int[] GetArrayCounts(this MDbgValue v)
		{
			var cv = v.CorValue.Dereference();
			var arr = cv.CastToArrayValue();
			return arr.GetDimensions();
		}
		public static int GetArrayCount(this MDbgValue v)
		{
			// The element count is the product of the dimension lengths, e.g. dimensions [3,4]
			// give 12.
			return GetArrayCounts(v).Aggregate((x, y) => x * y);
		}
		public static MDbgValue GetArrayElement(this MDbgValue v, int index)
		{
			if (!v.IsArrayType)
				throw new MDbgValueException("Type is not array type");

			var cv = v.CorValue.Dereference();
			var arr = cv.CastToArrayValue();

			// The index is a flat position over all dimensions, and the element is named with it,
			// e.g. "[5]".
			return new MDbgValue(v.Process, "[" + index + "]", arr.GetElementAtPosition(index));
		}

		public static IEnumerable<MDbgValue> GetArrayElements(this MDbgValue v, CancellationToken ct)
		{
			if (!v.IsArrayType)
				throw new MDbgValueException("Type is not array type");

			var cv = v.CorValue.Dereference();
			var arr = cv.CastToArrayValue();

			var dims = arr.GetDimensions();
			// Enumeration stops silently after four seconds or on cancellation, so callers can
			// receive fewer elements than the array holds.
			var finish = DateTime.UtcNow.AddSeconds(4); // really don't want to block the debugee for long

			for (int x = 0, count = dims.Aggregate((a, b) => a * b); x < count; x++)
			{
				if (ct.IsCancellationRequested || DateTime.UtcNow > finish) yield break;
				yield return new MDbgValue(v.Process, "[" + x + "]", arr.GetElementAtPosition(x));
			}
		}

		// ExpandVars expands all compiler-created transparent variables for each variable in the list.
		public static IEnumerable<MDbgValue> ExpandTransparentIdentifiersAndClosures(this IEnumerable<MDbgValue> variables, bool inTI = false)
		{
			if (DisableIdentifierExpansion)
				return variables;

			return variables.SelectMany(v =>
			{
				// A "this" whose type name looks compiler-generated (contains '<' and "__", not
				// ending in '<') is a closure or state machine, so its fields are flattened
				// instead of showing the object itself.
				if (v.IsComplexType && v.Name == "this" && v.TypeName.Contains('<') && !v.TypeName.EndsWith("<") && v.TypeName.Contains("__")) // in lambdas, the this references will have the same name
				{
					return ExpandStateMachineVariables(v.GetFields());
				}

				// Inside a transparent identifier inTI is true, so only fields matching one of the
				// renaming or expansion patterns survive; others fall to the last branch and are
				// dropped.
				if (v.IsComplexType && (v.Name.StartsWith("<<") && v.Name.EndsWith("i__Field") || v.Name.StartsWith("<>h__TransparentIdentifier"))) //trans. identifiers and their nests.
				{
					return v.GetFields().ExpandTransparentIdentifiersAndClosures(inTI: true);
				}
				// Requiring '>' past index 1 excludes names starting with "<>", which fall through
				// to the display-class test below; for "<Name>k__BackingField", LastIndexOf('>')
				// is 5, so Substring(1, 4) gives "Name".
				if (v.Name.StartsWith("<") && v.Name.IndexOf('>') > 1) // fields with name chars that can't be given names in source, e.g. <PropertyName>.
				{
					return new[] { new MDbgValue(v.Process, v.Name.Substring(1, v.Name.LastIndexOf('>') - 1), v.CorValue) };
				}
				// Closure display classes and "CS$<>" locals are replaced by their fields,
				// expanded recursively with inTI reset to false.
				if (v.IsComplexType && (v.Name.StartsWith("CS$<>") || v.Name.StartsWith("<>") && v.TypeName.Contains("<>c__DisplayClass")))
				{
					return v.GetFields().ExpandTransparentIdentifiersAndClosures();
				}
				else
				{
					// Outside a transparent identifier, values are kept unless their name starts
					// with "CS$".
					return inTI || v.Name.StartsWith("CS$")? new MDbgValue[0] : new[] { v };
				}
			});
		}

		// flatten state machine variables
		private static IEnumerable<MDbgValue> ExpandStateMachineVariables(this IEnumerable<MDbgValue> variables)
		{
			return variables.SelectMany(v =>
			{
				// The hoisted reference to the outer instance, a name starting with "<>" and
				// ending with "__this", is renamed to plain "this".
				if (v.Name.StartsWith("<>") && v.Name.EndsWith("__this"))
				{
					return new[] { new MDbgValue(v.Process, "this", v.CorValue) };
				}
				if (v.Name.StartsWith("<") && v.Name.IndexOf('>') > 1) // fields with name chars that can't be given names in source, e.g. <PropertyName>.
				{
					return new[] { new MDbgValue(v.Process, v.Name.Substring(1, v.Name.LastIndexOf('>') - 1), v.CorValue) };
				}
				if (v.IsComplexType && (v.Name.StartsWith("CS$<>") || v.Name.StartsWith("<>") && v.TypeName.Contains("<>c__DisplayClass")))
				{
					return v.GetFields().ExpandTransparentIdentifiersAndClosures();
				}
				else
				{
					// Unlike the public expander, nothing is dropped here; unmatched fields are
					// passed through unchanged.
					return new[] { v };
				}
			});
		}

		public static bool IsCompilerGeneratedIdentifier(this string s)
		{
			if (DisableIdentifierExpansion)
				return false;

			if (string.IsNullOrEmpty(s)) return false;
			// Names starting with '<', "_Lambda$" or "VB$" (ordinal comparison) count as
			// compiler-generated; null or empty names never do.
			if (s[0] == '<' || s.StartsWithOrdinal("_Lambda$")) return true;
			return s.StartsWithOrdinal("VB$");
		}

		public static CorValue ToPermanentReference(this CorValue cv, DebugProcess debugProcess)
		{
			// Falls back to the original value when the conversion yields null.
			return new MDbgValue(debugProcess.Process, cv).ToPermanentReference(debugProcess)?.CorValue ?? cv;
		}

		public static MDbgValue ToPermanentReference(this MDbgValue mv, DebugProcess debugProcess)
		{
			// Null values and values already held by a handle are returned as they are.
			if (mv.IsNull || mv.CorValue.Raw is ICorDebugHandleValue) return mv;

			//If it's a reference container, automatically dereference it
			var cv = mv.CorValue;
			if ((cv.Raw as ICorDebugReferenceValue) == null) 
			{
				return mv;
			}

			// Only one HRESULT is turned into a "(Reference unavailable)" entry; other COM errors
			// propagate to the caller.
			CorValue newCv;
			try
			{
				//Attempt to dereference it.
				newCv = cv.CastToReferenceValue().Dereference();
			}
			catch (COMException e) when (e.ErrorCode == unchecked((int)0x80131305))
			{
				//Not all references are dereferenceable, if it fails return a message instead
				return new MDbgValue(debugProcess.Process, mv.Name, null, "(Reference unavailable)");
			}

			if (newCv == null) return mv;

			var hv = newCv.Raw as ICorDebugHeapValue2;
			if (hv != null)
			{
				// A strong handle, unlike a plain reference value, stays valid after the debuggee
				// resumes and keeps the object from being collected.
				return new MDbgValue(debugProcess.Process, mv.Name, newCv.CastToHeapValue().CreateHandle(CorDebugHandleType.HANDLE_STRONG));
			}

			return mv;
		}

		/// <summary>
		/// True when GetPrettyString can format the value without a func-eval: null, an unreadable
		/// type name, the well-known structs, System.Collections types and primitives; enums,
		/// strings, arrays and other objects return false.
		/// </summary>
		public static bool IsPrettyStringSynchronous(this MDbgValue mv, DebugProcess debugProcess)
		{
			if (mv.CorValue == null) return true;

			mv = mv.Dereference().Unbox();
			if (mv.IsNull) return true;
			string tname;

			try { tname = mv.TypeName; }
			catch (COMException) { return true; }

			if (tname == typeof(decimal).FullName) return true;
			if (tname == typeof(DateTime).FullName) return true;
			if (tname == typeof(DateTimeOffset).FullName) return true;
			if (tname == typeof(TimeSpan).FullName) return true;
			if (tname == typeof(Guid).FullName) return true;
			if (tname.StartsWith("System.Collections.")) return true;
			var t = mv.CorValue.Type;
			switch (t)
			{
				case CorElementType.Boolean:
				case CorElementType.Char:
				case CorElementType.I1:
				case CorElementType.U1:
				case CorElementType.I2:
				case CorElementType.U2:
				case CorElementType.I4:
				case CorElementType.U4:
				case CorElementType.I8:
				case CorElementType.U8:
				case CorElementType.R4:
				case CorElementType.R8:
				case CorElementType.I:
				case CorElementType.U:
					return true;
			}
			return false;
		}

		public static async Task<string> GetPrettyString(this MDbgValue mv, DebugProcess debugProcess, CancellationToken cancelToken)
		{
			if (mv.ErrorMessage != null)
			{
				return mv.ErrorMessage;
			}
			if (mv.CorValue == null)
			{
				return "(null)";
			}

			try
			{
				mv = mv.Dereference().Unbox();
			}
			catch (COMException ex)
			{
				return "(Error - " + ex.Message + ")";
			}

			if (mv.IsNull)
				return "(null)";

			string typeName = mv.TypeName;
			string formattedTypeName = "{" + typeName + "}";

			// These structs are rebuilt in this process by reinterpreting their raw bytes, which
			// avoids running code in the debuggee.
			if (typeName == typeof(decimal).FullName) return ToDecimal((byte[])mv.CorValue.GetPrimitiveValue()).ToString();
			if (typeName == typeof(DateTime).FullName) return ToDateTime((byte[])mv.CorValue.GetPrimitiveValue()).ToString();
			if (typeName == typeof(DateTimeOffset).FullName) return ToDateTimeOffset((byte[])mv.CorValue.GetPrimitiveValue()).ToString();
			if (typeName == typeof(TimeSpan).FullName) return ToTimeSpan((byte[])mv.CorValue.GetPrimitiveValue()).ToString();
			if (typeName == typeof(Guid).FullName) return ToGuid((byte[])mv.CorValue.GetPrimitiveValue()).ToString();
			string enumStr = EnumToString(mv);
			if (enumStr != null) return enumStr;
			if (typeName.StartsWith("System.Collections."))
			{
				// Collections show only their short name without arity, e.g.
				// "System.Collections.Generic.List`1[System.Int32]" becomes "{List}".
				return "{" + StripNamespaces(typeName).Split("`".ToCharArray()).First() + "}";
			}

			switch (mv.CorValue.Type)
			{
				case CorElementType.Boolean:
				case CorElementType.Char:
				case CorElementType.I1:
				case CorElementType.U1:
				case CorElementType.I2:
				case CorElementType.U2:
				case CorElementType.I4:
				case CorElementType.U4:
				case CorElementType.I8:
				case CorElementType.U8:
				case CorElementType.R4:
				case CorElementType.R8:
				case CorElementType.I:
				case CorElementType.U:
					var v = mv.CorValue.CastToGenericValue().GetValue();
					var vFormattable = v as IFormattable;
					// Formattable primitives use the current UI culture; chars are then wrapped in
					// single quotes.
					string result = vFormattable != null ? vFormattable.ToString(null, System.Globalization.CultureInfo.CurrentUICulture) : v.ToString();
					if (mv.CorValue.Type == CorElementType.Char) result = "'" + result + "'";
					return result;

				case CorElementType.ValueType:
				case CorElementType.Class:
					if (debugProcess.InStackOverflow)
						return formattedTypeName;

					// At an unsafe point only the UserQuery type gets its type name; all others
					// throw DebuggerUnsafePointException, which DebuggerUnsafeErrorToText turns
					// into a message.
					if (!debugProcess.IsFuncEvalSafeCore)
					{
						if (typeName == "UserQuery") return formattedTypeName;
						throw new DebuggerUnsafePointException();
					}

					if (!(mv.CorValue.Raw is ICorDebugObjectValue)) return formattedTypeName;

					CorObjectValue ov = mv.CorValue.CastToObjectValue();
					var toStringFunc = debugProcess.GetToStringFunction(ov);
					if (toStringFunc == null)
						return "(?)";

					CorValue thisValue = null;
					var hv = ov.CastToHeapValue();

					// strategy 0: use a heap handle.

					if (hv != null)
					{
						// A weak handle that tracks resurrection lets ToString receive the object
						// by reference without keeping it alive.
						var handle = hv.CreateHandle(CorDebugHandleType.HANDLE_WEAK_TRACK_RESURRECTION);
						thisValue = handle;
					}
					// strategy 1: box it

					else
					{
						try
						{
							thisValue = await ov.Box(debugProcess, cancelToken).OnCancellation(null);
						}
						catch (CrossThreadTimeoutException)
						{
							return formattedTypeName;
						}
						catch (COMException ex) when (ex.ErrorCode == unchecked((int)0x80131303))
						{
						}

						// Boxing can yield null on timeout, on cancellation or after the swallowed
						// COMException, and then only the type name is shown.
						if (thisValue == null) return formattedTypeName;
					}

					// The ToString function is called with a second, boolean argument saying
					// whether the func-eval thread is the bespoke one.
					var isBespokeLiteral = debugProcess.CreateLiteral(CorElementType.Boolean, debugProcess.FuncEvalThread == debugProcess.BespokeFuncEvalThread);

					using (var eval = debugProcess.CreateEval(typeName + ".ToString", cancelToken, isPretty: true))
					{
						if (eval == null) return null;

						if (!eval.IsSafe) return "(Cannot evaluate - not at safe point)";

						try
						{
							eval.CorEval.CallFunction(toStringFunc.CorFunction, new CorValue[] { thisValue, isBespokeLiteral });
						}
						catch (COMException ex)
						{
							return "(Error - " + ex.Message + ")";
						}

						try
						{
							// Returns null when the wait reports failure; the two timeout
							// exceptions give the type name or a timed-out message instead.
							if (!await eval.Await(2000.ToDebugTimeout())) return null;
						}
						catch (CrossThreadTimeoutException)
						{
							return formattedTypeName;
						}
						catch (TimeoutException)
						{
							return "(ToString method timed out)";
						}

						if (eval.CorEval.Result == null) return "(No result from ToString eval)";
						{
							var mvResult = new MDbgValue(debugProcess.Process, eval.CorEval.Result).Dereference();
							if (mvResult.IsNull)
								return "(null)";

							// A string result is returned without the quotes used for String
							// values below.
							if (mvResult.CorValue.Type == CorElementType.String)
								return mvResult.CorValue.CastToStringValue().String;

							return "{" + mvResult.TypeName + "}";
						}
					}

				case CorElementType.String:
					try
					{
						CorStringValue sv = mv.CorValue.CastToStringValue();
						return "\"" + sv.String + "\"";
					}
					catch (InvalidCastException)
					{
						return "(?)";
					}

				case CorElementType.Array:
				case CorElementType.SZArray:
					CorArrayValue av = mv.CorValue.CastToArrayValue();
					// Arrays show their dimension lengths, e.g. "array [3,4]".
					return "array [" + string.Join(",", av.GetDimensions()) + "]";

				case CorElementType.Ptr: return "(pointer)";
				case CorElementType.FnPtr: return "0x" + mv.CorValue.CastToReferenceValue().Value.ToString("X");

				default:
					return "(?)";
			}
		}

		/// <summary>
		/// Returns null for anything not an enum value class, letting GetPrettyString fall through
		/// to its later cases.
		/// </summary>
		private static string EnumToString(MDbgValue mv)
		{
			if (mv.CorValue.Type != CorElementType.ValueType) return null;
			if (!(mv.CorValue.Raw is ICorDebugObjectValue)) return null;

			CorObjectValue ov = mv.CorValue.CastToObjectValue();

			if (!ov.IsValueClass) return null;

			CorClass cc = ov.ExactType.Class;
			CorMetadataImport importer = mv.Process.Modules.Lookup(cc.Module).Importer;
			MetadataType metadataType = importer.GetType(cc.Token);

			if (metadataType == null) return null;
			if (!metadataType.ReallyIsEnum) return null;

			return mv.InternalGetEnumString(ov, metadataType);
		}

		public static Task<string> DebuggerUnsafeErrorToText(this Task<string> task)
		{
			// Replaces a DebuggerUnsafePointException fault with a readable message, leaving other
			// outcomes unchanged.
			return task.OnError(ex => ex is DebuggerUnsafePointException, "(Thread not at safe point; try stepping)");
		}

		/// <summary>
		/// These converters reinterpret raw bytes as the struct in place, so the array must be at
		/// least as long as the struct.
		/// </summary>
		private static unsafe decimal ToDecimal(byte[] raw)
		{
			fixed (byte* b = raw)
			{
				return *(decimal*)b;
			}
		}

		private static unsafe DateTime ToDateTime(byte[] raw)
		{
			fixed (byte* b = raw)
			{
				return *(DateTime*)b;
			}
		}

		private static unsafe DateTimeOffset ToDateTimeOffset(byte[] raw)
		{
			fixed (byte* b = raw)
			{
				return *(DateTimeOffset*)b;
			}
		}

		private static unsafe TimeSpan ToTimeSpan(byte[] raw)
		{
			fixed (byte* b = raw)
			{
				return *(TimeSpan*)b;
			}
		}

		private static unsafe Guid ToGuid(byte[] raw)
		{
			fixed (byte* b = raw)
			{
				return *(Guid*)b;
			}
		}

		public static bool IsAsyncMethod(this MethodInfo mi)
		{
			try
			{
				// A MoveNext method on a type whose name contains '<' and that also declares
				// SetStateMachine is taken as an async state machine; any exception during the
				// check gives false.
				return mi != null && mi.DeclaringType != null && mi.Name == "MoveNext" && mi.DeclaringType.Name.Contains("<") && mi.DeclaringType.GetMethods().Any(m => m.Name == "SetStateMachine");
			}
			catch
			{
				return false;
			}
		}

		public static CorAppDomain GetAppDomain(this CorValue value, bool throwIfError)
		{
			// The app domain is found through the value's exact type, class, module and assembly;
			// with throwIfError false, any failure along that chain returns null.
			Func<CorAppDomain> doIt = () => value.ExactType.Class.Module.Assembly.AppDomain;

			if (throwIfError) return doIt();
			try
			{
				return doIt();
			}
			catch
			{
				return null;
			}
		}
	}
}
