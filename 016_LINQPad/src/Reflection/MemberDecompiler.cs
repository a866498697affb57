using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.InteropServices;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.OutputVisitor;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.Documentation;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.TypeSystem;
using SyntaxTree = ICSharpCode.Decompiler.CSharp.Syntax.SyntaxTree;
using Accessibility = ICSharpCode.Decompiler.TypeSystem.Accessibility;

namespace LINQPad.Reflection
{
	internal class MemberDecompiler : IMemberDecompiler, IDisposable
	{
		// Attributes to keep during signature reconstruction (non-transparent attributes with observable runtime behavior)
		private static readonly HashSet<string> _keepAttributes = new(StringComparer.Ordinal)
		{
			"Obsolete", "ObsoleteAttribute",
			"Flags", "FlagsAttribute",
			"Serializable", "SerializableAttribute",
			"Conditional", "ConditionalAttribute",
			"EditorBrowsable", "EditorBrowsableAttribute",
			// Nullable flow analysis - affects API contract
			"NotNull", "NotNullAttribute",
			"NotNullWhen", "NotNullWhenAttribute",
			"NotNullIfNotNull", "NotNullIfNotNullAttribute",
			"MaybeNull", "MaybeNullAttribute",
			"MaybeNullWhen", "MaybeNullWhenAttribute",
			"AllowNull", "AllowNullAttribute",
			"DisallowNull", "DisallowNullAttribute",
			// Caller info - meaningful for method signatures
			"CallerMemberName", "CallerMemberNameAttribute",
			"CallerFilePath", "CallerFilePathAttribute",
			"CallerLineNumber", "CallerLineNumberAttribute",
			"CallerArgumentExpression", "CallerArgumentExpressionAttribute",
			// Unreachable code contracts
			"DoesNotReturn", "DoesNotReturnAttribute",
			"DoesNotReturnIf", "DoesNotReturnIfAttribute",
			// Trimming/AOT warnings
			"RequiresUnreferencedCode", "RequiresUnreferencedCodeAttribute",
			"RequiresDynamicCode", "RequiresDynamicCodeAttribute",
			"RequiresAssemblyFiles", "RequiresAssemblyFilesAttribute",
			"UnconditionalSuppressMessage", "UnconditionalSuppressMessageAttribute",
			// Parameter metadata
			"ParamArray", "ParamArrayAttribute",
			"ParamCollection", "ParamCollectionAttribute",
			"Optional", "OptionalAttribute",
		};

		private readonly IAssemblyResolver _resolverOverride;  // non-null when using reference paths
		private readonly string _targetFramework;

		public MemberDecompiler()
		{
		}

		public MemberDecompiler(string mainAssemblyPath, IEnumerable<string> additionalReferences, string targetFramework)
		{
			// The reference-list resolver is built only when a reference list is given; a null
			// list leaves both fields unset, so behaviour matches the parameterless constructor.
			if (additionalReferences != null)
			{
				_resolverOverride = new ReferenceListAssemblyResolver(mainAssemblyPath, additionalReferences, targetFramework);
				_targetFramework = targetFramework;
			}
		}

		public void Dispose()
		{
			if (_resolverOverride is IDisposable d)
				d.Dispose();
		}

		public string DecompileMembers(string assemblyPath, int[] metadataTokens, bool signaturesOnly)
		{
			assemblyPath = ResolveAssemblyPath(assemblyPath);

			using var peFile = OpenAssembly(assemblyPath);
			var decompiler = CreateDecompiler(peFile, signaturesOnly);

			// Find the declaring type from the first token
			var tokenSet = new HashSet<int>(metadataTokens);

			var metadata = peFile.Metadata;
			var firstHandle = MetadataTokens.EntityHandle(metadataTokens[0]);
			// Returns a nil handle for token kinds other than type, method, field, property or
			// event, which leads to the comment string below instead of an exception.
			var typeHandle = GetDeclaringTypeHandle(metadata, firstHandle);

			if (typeHandle.IsNil)
				return $"// Could not resolve declaring type for metadata token 0x{metadataTokens[0]:X8}";

			var typeName = GetFullTypeName(metadata, typeHandle);
			var syntaxTree = decompiler.DecompileType(typeName);

			// Pruning happens before attribute stripping, so attributes are only processed on
			// members that survive.
			FilterMembers(syntaxTree, tokenSet);

			if (signaturesOnly)
				StripNoiseAttributes(syntaxTree);

			// In signature mode the using declarations are dropped too, leaving just the
			// declarations.
			return SyntaxTreeToString(syntaxTree, decompiler, signaturesOnly);
		}

		public string DecompileType(string assemblyPath, int typeMetadataToken, bool signaturesOnly, MemberAccessibility accessibility = MemberAccessibility.All)
		{
			if (assemblyPath.IsEmpty())
				return "";

			assemblyPath = ResolveAssemblyPath(assemblyPath);

			using var peFile = OpenAssembly(assemblyPath);
			var decompiler = CreateDecompiler(peFile, signaturesOnly);

			var metadata = peFile.Metadata;
			// The cast assumes a TypeDef token (table 0x02); a token of another kind fails here.
			var typeHandle = (TypeDefinitionHandle)MetadataTokens.EntityHandle(typeMetadataToken);

			var typeDef = metadata.GetTypeDefinition(typeHandle);
			var declaringType = typeDef.GetDeclaringType();

			if (!declaringType.IsNil)
			{
				// Nested type: decompile the declaring type and keep only the path to the target
				var parentName = GetFullTypeName(metadata, declaringType);
				var parentTree = decompiler.DecompileType(parentName);

				// Accessibility filtering runs after path filtering, so it can still remove the
				// target's own non-matching members.
				FilterToNestedType(parentTree, typeMetadataToken);

				if (accessibility != MemberAccessibility.All)
					FilterByAccessibility(parentTree, accessibility);

				if (signaturesOnly)
					StripNoiseAttributes(parentTree);

				return SyntaxTreeToString(parentTree, decompiler, signaturesOnly);
			}

			var typeName = GetFullTypeName(metadata, typeHandle);
			var syntaxTree = decompiler.DecompileType(typeName);

				// Top-level case: same accessibility and attribute passes as the nested branch,
				// without path filtering.
				if (accessibility != MemberAccessibility.All)
					FilterByAccessibility(syntaxTree, accessibility);

				if (signaturesOnly)
				StripNoiseAttributes(syntaxTree);

			return SyntaxTreeToString(syntaxTree, decompiler, signaturesOnly);
		}

		#region Helpers

		private CSharpDecompiler CreateDecompiler(PEFile peFile, bool signaturesOnly)
		{
			var settings = new DecompilerSettings
			{
				DecompileMemberBodies = !signaturesOnly,
				FileScopedNamespaces = true,
				ThrowOnAssemblyResolveErrors = false,
				UseExpressionBodyForCalculatedGetterOnlyProperties = true,
				ShowXmlDocumentation = false,
			};

			settings.CSharpFormattingOptions = CreateCompactFormatting();

			IAssemblyResolver resolver = _resolverOverride ?? new LINQPadAssemResolver();
			return new CSharpDecompiler(peFile, resolver, settings);
		}

		/// <summary>
		/// Allman-style formatting with compact whitespace — single blank lines
		/// between all members, no blank line after opening braces or after attributes.
		/// </summary>
		static CSharpFormattingOptions CreateCompactFormatting()
		{
			var fmt = FormattingOptionsFactory.CreateAllman();
			fmt.IndentationString = "\t";
			fmt.MinimumBlankLinesBetweenMembers = 1;
			fmt.MinimumBlankLinesBetweenTypes = 1;
			fmt.MinimumBlankLinesBetweenFields = 0;
			fmt.MinimumBlankLinesBetweenEventFields = 0;
			fmt.MinimumBlankLinesBeforeUsings = 0;
			fmt.MinimumBlankLinesAfterUsings = 1;
			fmt.MinimumBlankLinesBeforeFirstDeclaration = 0;
			fmt.AllowEventAddBlockInline = fmt.AllowEventRemoveBlockInline = fmt.AllowIfBlockInline = true;
			fmt.AutoPropertyFormatting = PropertyFormatting.SingleLine;
			fmt.SimplePropertyFormatting = PropertyFormatting.SingleLine;
			fmt.SimpleGetBlockFormatting = PropertyFormatting.SingleLine;
			fmt.SimpleSetBlockFormatting = PropertyFormatting.SingleLine;
			return fmt;
		}

		private static PEFile OpenAssembly(string assemblyPath)
		{
			// The whole image is read into memory when the file is opened; the PEFile is disposed
			// by each caller's using statement.
			return new PEFile(assemblyPath, System.Reflection.PortableExecutable.PEStreamOptions.PrefetchEntireImage, MetadataReaderOptions.ApplyWindowsRuntimeProjections);
		}

		private static void FilterMembers(SyntaxTree syntaxTree, HashSet<int> tokenSet)
		{
			foreach (var typeDecl in syntaxTree.DescendantsAndSelf.OfType<TypeDeclaration>())
			{
				// Members are copied to a list first because Remove changes the collection being
				// enumerated.
				foreach (var member in typeDecl.Members.ToList())
					if (!IsRequested(member, tokenSet))
						member.Remove();
			}
		}

		/// <summary>
		/// Determines if a member declaration was requested, either by direct symbol match or by nested type containment.
		/// </summary>
		private static bool IsRequested(EntityDeclaration member, HashSet<int> tokenSet)
		{
			// A member is kept when its own token was requested, when it is a nested type holding
			// a requested member, or when it has no entity symbol at all.
			var symbol = member.GetSymbol() as IEntity;
			if (symbol != null && tokenSet.Contains(MetadataTokens.GetToken(symbol.MetadataToken)))
				return true;

			// Nested types: show if any of their members are requested
			if (member is TypeDeclaration nested)
				return nested.Members.Any(m => IsRequested(m, tokenSet));

			// Has a symbol but wasn't requested
			if (member.GetSymbol() is IEntity)
				return false;

			// Declarations without an entity symbol cannot be matched by token, so they are kept.
			return true;
		}

		/// <summary>
		/// Filters a syntax tree down to just a nested type and its members.
		/// Removes all sibling types and other members along the path.
		/// </summary>
		private static void FilterToNestedType(SyntaxTree syntaxTree, int typeMetadataToken)
		{
			// The list is materialised up front because removing a nested type detaches its
			// descendants while the loop is still running.
			foreach (var typeDecl in syntaxTree.DescendantsAndSelf.OfType<TypeDeclaration>().ToList())
			{
				// Leave the target type's own members untouched
				if (typeDecl.GetSymbol() is IEntity entity)
				{
					var token = MetadataTokens.GetToken(entity.MetadataToken);
					if (token == typeMetadataToken)
						continue; // this is our target, don't remove
				}

				// Remove members that aren't part of the path to our target
				foreach (var member in typeDecl.Members.ToList())
				{
					// A nested type stays only when the target is it or lies somewhere inside it;
					// every other member along the path is removed.
					if (member is TypeDeclaration nested)
					{
						if (ContainsType(nested, typeMetadataToken))
							continue;
					}
					else if (member.GetSymbol() is IEntity me && MetadataTokens.GetToken(me.MetadataToken) == typeMetadataToken)
					{
						// Covers target declarations that are not TypeDeclaration nodes, such as a
						// delegate, which would otherwise be removed like any other member.
						continue; // this member IS the target type
					}

					member.Remove();
				}
			}
		}

		/// <summary>
		/// Depth-first search of nested type declarations for the target token; example: Outer
		/// contains Mid contains Target, so ContainsType(Mid) is true and Mid is kept inside Outer.
		/// </summary>
		private static bool ContainsType(TypeDeclaration typeDecl, int typeMetadataToken)
		{
			if (typeDecl.GetSymbol() is IEntity entity && MetadataTokens.GetToken(entity.MetadataToken) == typeMetadataToken)
				return true;

			return typeDecl.Members.OfType<TypeDeclaration>().Any(nested => ContainsType(nested, typeMetadataToken));
		}

		/// <summary>
		/// Removes type members whose accessibility doesn't match the requested filter.
		/// Checks the decompiled IEntity.Accessibility directly.
		/// </summary>
		private static void FilterByAccessibility(SyntaxTree syntaxTree, MemberAccessibility accessibility)
		{
			foreach (var typeDecl in syntaxTree.DescendantsAndSelf.OfType<TypeDeclaration>())
			{
				foreach (var member in typeDecl.Members.ToList())
				{
					// Members without an entity symbol are never removed by this filter.
					if (member.GetSymbol() is not IEntity entity)
						continue;

					// Map ICSharpCode.Decompiler.TypeSystem.Accessibility → MemberAccessibility
					var memberAccess = entity.Accessibility switch
					{
						Accessibility.Public => MemberAccessibility.Public,
						Accessibility.Protected => MemberAccessibility.Protected,
						Accessibility.ProtectedOrInternal => MemberAccessibility.Protected,
						Accessibility.None => MemberAccessibility.Public,
						_ => MemberAccessibility.Other  // Private, Internal, ProtectedAndInternal
					};

					// MemberAccessibility is used as bit flags: with Public|Protected, a protected
					// internal member maps to Protected and is kept, while a private or internal
					// member maps to Other and is removed.
					if ((accessibility & memberAccess) == 0)
						member.Remove();
				}
			}
		}

		/// <summary>
		/// Strips non-semantic attributes from decompiled syntax trees: assembly-level attributes,
		/// synthetic compiler markers, and code-generation attributes that add noise to what should
		/// be a declaration-focused view.
		/// </summary>
		private static void StripNoiseAttributes(SyntaxTree syntaxTree)
		{
			// Pass 1: remove individual noise attributes
			foreach (var section in syntaxTree.Descendants.OfType<AttributeSection>().ToList())
			{
				// Runs on every attribute section in the tree, including assembly-level sections
				// and sections on parameters and return values.
				foreach (var attr in section.Attributes.ToList())
				{
					// A qualified name such as System.Obsolete reduces to its last part, Obsolete;
					// any other kind of type node gives null.
					var attrName = attr.Type switch
					{
						SimpleType st => st.Identifier,
						MemberType mt => mt.MemberName,
						_ => null
					};

					// The set lists both the short and the Attribute-suffixed spelling because the
					// name is compared as written, case-sensitively; an attribute whose name is
					// null is always removed.
					if (attrName == null || !_keepAttributes.Contains(attrName))
						attr.Remove();
				}
				// Pass 2: remove now-empty attribute sections
				if (!section.Attributes.Any())
					section.Remove();
			}
		}

		/// <summary>
		/// Methods and fields record their parent directly, while properties and events are found
		/// by scanning the types.
		/// </summary>
		private static TypeDefinitionHandle GetDeclaringTypeHandle(MetadataReader reader, EntityHandle memberHandle)
		{
			return memberHandle.Kind switch
			{
				HandleKind.TypeDefinition => (TypeDefinitionHandle)memberHandle,
				HandleKind.MethodDefinition => reader.GetMethodDefinition((MethodDefinitionHandle)memberHandle).GetDeclaringType(),
				HandleKind.FieldDefinition => reader.GetFieldDefinition((FieldDefinitionHandle)memberHandle).GetDeclaringType(),
				HandleKind.PropertyDefinition => FindDeclaringTypeOfProperty(reader, (PropertyDefinitionHandle)memberHandle),
				HandleKind.EventDefinition => FindDeclaringTypeOfEvent(reader, (EventDefinitionHandle)memberHandle),
				_ => default
			};
		}

		private static TypeDefinitionHandle FindDeclaringTypeOfProperty(MetadataReader reader, PropertyDefinitionHandle propertyHandle)
		{
			// Linear scan over every type's property list, which is slow in large assemblies; a
			// nil handle comes back when no type owns the property.
			foreach (var typeHandle in reader.TypeDefinitions)
			{
				var typeDef = reader.GetTypeDefinition(typeHandle);
				foreach (var prop in typeDef.GetProperties())
					if (prop == propertyHandle)
						return typeHandle;
			}
			return default;
		}

		private static TypeDefinitionHandle FindDeclaringTypeOfEvent(MetadataReader reader, EventDefinitionHandle eventHandle)
		{
			// Same linear scan as for properties, applied to each type's event list.
			foreach (var typeHandle in reader.TypeDefinitions)
			{
				var typeDef = reader.GetTypeDefinition(typeHandle);
				foreach (var evt in typeDef.GetEvents())
					if (evt == eventHandle)
						return typeHandle;
			}
			return default;
		}

		/// <summary>
		/// Builds a FullTypeName by walking the declaring type chain (e.g., Outer+Inner),
		/// producing correct CLR metadata names that FindTopLevelTypeDefinition can resolve.
		/// </summary>
		private static FullTypeName GetFullTypeName(MetadataReader reader, TypeDefinitionHandle typeHandle)
		{
			var typeDef = reader.GetTypeDefinition(typeHandle);
			var declaringType = typeDef.GetDeclaringType();

			if (!declaringType.IsNil)
			{
				// Nested type — walk up the chain
				var parentName = GetFullTypeName(reader, declaringType);
				// Recursion builds the parent's name first, so Outer+Mid+Inner is assembled from
				// the outermost type inward.
				var name = reader.GetString(typeDef.Name);
				// Splits the backtick arity from the metadata name; for example, Inner`1 becomes
				// Inner with 1 type parameter.
				name = ReflectionHelper.SplitTypeParameterCountFromReflectionName(name, out int typeParameterCount);
				return parentName.NestedType(name, typeParameterCount);
			}

			// Top-level type
			var ns = reader.GetString(typeDef.Namespace);
			var typeName = reader.GetString(typeDef.Name);
			// Types in the global namespace get no leading dot; for example, an empty namespace
			// plus C gives C, while N plus List`1 gives N.List`1.
			var fullName = string.IsNullOrEmpty(ns) ? typeName : ns + "." + typeName;
			return new FullTypeName(new TopLevelTypeName(fullName));
		}

		private static string SyntaxTreeToString(SyntaxTree syntaxTree, CSharpDecompiler decompiler, bool stripUsings = false)
		{
			if (stripUsings)
			{
				// Only the using declarations directly under the root are removed.
				foreach (var us in syntaxTree.Children.OfType<UsingDeclaration>().ToList())
					us.Remove();
			}

			var sw = new StringWriter();
			syntaxTree.AcceptVisitor(new CSharpOutputVisitor(sw, CreateCompactFormatting()));
			// Trim removes leading and trailing blank lines left by the visitor.
			return sw.ToString().Trim();
		}

		#endregion

		#region Position-Tracking Extension

		/// <summary>
		/// Resolves a documentation ID (e.g. "T:Namespace.Type" or "M:Namespace.Type.Method(...)")
		/// to metadata tokens. Returns (typeToken, memberToken) where memberToken=0 means just the type,
		/// or null if the ID can't be resolved.
		/// </summary>
		public (int typeToken, int memberToken)? ResolveMemberId(string assemblyPath, string memberId)
		{
			// Null is returned for empty input, for IDs that fail to parse or resolve, and for
			// members with no declaring type definition.
			if (string.IsNullOrEmpty(assemblyPath) || string.IsNullOrEmpty(memberId))
				return null;

			assemblyPath = ResolveAssemblyPath(assemblyPath);

			using var peFile = OpenAssembly(assemblyPath);
			var decompiler = CreateDecompiler(peFile, false);

			IEntity entity;
			try
			{
				entity = IdStringProvider.FindEntity(memberId, new SimpleTypeResolveContext(decompiler.TypeSystem));
			}
			catch
			{
				return null;
			}

			if (entity == null)
				return null;

			var memberToken = MetadataTokens.GetToken(entity.MetadataToken);
			int typeToken;

			// Example: "T:N.C" gives (token of C, 0), while "M:N.C.M" gives (token of C, token of
			// M).
			if (entity is ITypeDefinition)
			{
				typeToken = memberToken;
				memberToken = 0;
			}
			else
			{
				var declaringType = entity.DeclaringTypeDefinition;
				if (declaringType == null)
					return null;
				typeToken = MetadataTokens.GetToken(declaringType.MetadataToken);
			}

			return (typeToken, memberToken);
		}

		public DecompiledTypeResult DecompileTypeWithPosition(string assemblyPath,
			int typeMetadataToken, int memberMetadataToken)
		{
			// An empty path returns only empty Source, leaving the other result fields at their
			// defaults.
			if (string.IsNullOrEmpty(assemblyPath))
				return new DecompiledTypeResult { Source = "" };

			assemblyPath = ResolveAssemblyPath(assemblyPath);

			using var peFile = OpenAssembly(assemblyPath);
			var decompiler = CreateDecompiler(peFile, false);

			var metadata = peFile.Metadata;
			var typeHandle = (TypeDefinitionHandle)MetadataTokens.EntityHandle(typeMetadataToken);

			// Walk up declaring type chain to get top-level type
			var topHandle = typeHandle;
			// Climbs to the outermost type so the whole enclosing declaration is printed, and
			// positions are relative to that full text.
			while (true)
			{
				var typeDef = metadata.GetTypeDefinition(topHandle);
				var declaringType = typeDef.GetDeclaringType();
				if (declaringType.IsNil) break;
				topHandle = declaringType;
			}

			var typeName = GetFullTypeName(metadata, topHandle);
			var syntaxTree = decompiler.DecompileType(typeName);

					// Find the target AST node
			AstNode? targetNode = null;

			// A zero member token means the type's own declaration is the target; the first
			// matching declaration in document order wins.
			var targetToken = memberMetadataToken != 0 ? memberMetadataToken : typeMetadataToken;
			foreach (var entity in syntaxTree.DescendantsAndSelf.OfType<EntityDeclaration>())
			{
				if (entity.GetSymbol() is IEntity symbol)
				{
					var token = MetadataTokens.GetToken(symbol.MetadataToken);
					if (token == targetToken)
					{
						targetNode = entity;
						break;
					}
				}
			}

			// Output with position tracking
			var sw = new StringWriter();
			// Passing the node to the writer lets it record the location at the moment the visitor
			// starts printing that node.
			var writer = new PositionTrackingTokenWriter(sw, targetNode) { IndentationString = "\t" };
			syntaxTree.AcceptVisitor(new CSharpOutputVisitor(writer, CreateCompactFormatting()));

			// Only trailing whitespace is trimmed, because trimming leading lines would shift the
			// recorded position.
			var source = sw.ToString().TrimEnd();
			var loc = writer.TargetLocation;

			return new DecompiledTypeResult
			{
				Source = source,
				TypeFullName = typeName.ReflectionName,
				Line = loc.HasValue ? Math.Max(0, loc.Value.Line - 1) : 0,
				Column = loc.HasValue ? Math.Max(0, loc.Value.Column - 1) : 0
			};
		}

		/// <summary>
		/// Custom token writer that tracks the output position of a specific AST node,
		/// allowing us to record where a declaration lands in the decompiled source.
		/// </summary>
		class PositionTrackingTokenWriter : TextWriterTokenWriter
		{
			/// <summary>
			/// May be null, in which case TargetLocation stays unset.
			/// </summary>
			readonly AstNode? _target;
			public TextLocation? TargetLocation { get; private set; }

			public PositionTrackingTokenWriter(TextWriter writer, AstNode? target) : base(writer)
			{
				_target = target;
			}

			public override void StartNode(AstNode node)
			{
				// StartNode fires before any of the node's tokens are written, so Location is
				// where the declaration, including its attributes, begins; only the first hit is
				// kept.
				if (!TargetLocation.HasValue && _target != null && node == _target)
					TargetLocation = this.Location;
				base.StartNode(node);
			}
		}

		#endregion

		#region ModuleReader Support

		/// <summary>
		/// Resolves an assembly path for PEReader. If the path doesn't exist (e.g. transient dynamic
		/// assemblies under AppData\Local\Temp), falls back to the runtime's own assembly directory.
		/// </summary>
		private static string ResolveAssemblyPath(string assemblyPath)
		{
			// An existing path is used unchanged.
			if (!string.IsNullOrEmpty(assemblyPath) && File.Exists(assemblyPath))
				return assemblyPath;

			if (!string.IsNullOrEmpty(assemblyPath))
			{
				// Falls back to a file with the same name in the runtime directory, so a framework
				// assembly can still be read when its original location is gone.
				var runtimeDir = RuntimeEnvironment.GetRuntimeDirectory();
				var fromRuntime = Path.Combine(runtimeDir, Path.GetFileName(assemblyPath));
				if (File.Exists(fromRuntime))
					return fromRuntime;
			}

			// When neither file exists, the original path is returned and the failure surfaces
			// when the assembly is opened.
			return assemblyPath!;
		}

		/// <summary>
		/// Returns tokens in a fixed order: properties, events, methods, then fields.
		/// </summary>
		public int[] FindMemberTokens(string assemblyPath, int typeMetadataToken, Func<string, bool> nameFilter)
		{
			assemblyPath = ResolveAssemblyPath(assemblyPath);

			using var peFile = OpenAssembly(assemblyPath);
			var metadata = peFile.Metadata;
			var tdef = metadata.GetTypeDefinition((TypeDefinitionHandle)MetadataTokens.EntityHandle(typeMetadataToken));

			var tokens = new List<int>();

			// Track property and event accessor handles so we can skip their backing methods
			var accessorHandles = new HashSet<MethodDefinitionHandle>();

			static bool IsIndexer(MetadataReader reader, PropertyDefinition prop)
			{
				// Reads the property signature header, then the parameter count; a count above
				// zero means the property takes arguments, as an indexer does.
				var sig = reader.GetBlobReader(prop.Signature);
				sig.ReadSignatureHeader();
				return sig.ReadCompressedInteger() > 0;
			}

			void hc(EntityHandle handle, string name, string? alias = null)
			{
				// Names beginning with '<' are compiler-generated members, such as backing fields,
				// and are never reported.
				if (name.StartsWith('<'))
					return;

				// An indexer matches on either its metadata name or the alias "this[]", and is
				// added only once even when both match.
				if (nameFilter(name) || (alias != null && nameFilter(alias)))
					tokens.Add(MetadataTokens.GetToken(handle));
			}

			// Properties
			foreach (var ph in tdef.GetProperties())
			{
				var prop = metadata.GetPropertyDefinition(ph);
				var accessors = prop.GetAccessors();
				// Accessors are collected before the method loop runs, which is what lets that
				// loop skip them; reordering the loops would list get_ and set_ methods
				// separately.
				if (!accessors.Getter.IsNil) accessorHandles.Add(accessors.Getter);
				if (!accessors.Setter.IsNil) accessorHandles.Add(accessors.Setter);
				foreach (var other in accessors.Others) accessorHandles.Add(other);

				var propName = metadata.GetString(prop.Name);
				hc(ph, propName, IsIndexer(metadata, prop) ? "this[]" : null);
			}

			// Events
			foreach (var eh in tdef.GetEvents())
			{
				var evt = metadata.GetEventDefinition(eh);
				var accessors = evt.GetAccessors();
				if (!accessors.Adder.IsNil) accessorHandles.Add(accessors.Adder);
				if (!accessors.Remover.IsNil) accessorHandles.Add(accessors.Remover);
				if (!accessors.Raiser.IsNil) accessorHandles.Add(accessors.Raiser);
				foreach (var other in accessors.Others) accessorHandles.Add(other);

				hc(eh, metadata.GetString(evt.Name));
			}

			// Methods - skip accessor methods that were already captured under their property/event
			foreach (var mh in tdef.GetMethods())
			{
				// Skips property and event accessors, while constructors and ordinary methods
				// still go through nameFilter by their metadata names.
				if (accessorHandles.Contains(mh)) continue;

				var m = metadata.GetMethodDefinition(mh);
				hc(mh, metadata.GetString(m.Name));
			}

			// Fields - skip runtime-special fields (such as an enum's value__)
			foreach (var fh in tdef.GetFields())
			{
				var field = metadata.GetFieldDefinition(fh);
				if ((field.Attributes & System.Reflection.FieldAttributes.RTSpecialName) != 0)
					continue;
				hc(fh, metadata.GetString(field.Name));
			}

			return tokens.ToArray();
		}

		#endregion
	}
}
