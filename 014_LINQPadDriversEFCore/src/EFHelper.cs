/*
 * Helpers for the LINQPad EF Core driver that run in the query process. They attach LINQPad's SQL
 * logger to a context, build the schema explorer tree from the EF model, reshape entities before
 * they are dumped, decide whether a dumped result can be edited and saved, and detect a missing
 * SQLite file. Several helpers check the major version of the loaded EF Core assembly and, for
 * newer versions or skip navigations, read metadata through Uncapsulate and dynamic rather than
 * typed interface members. InitializeContext is meant to run on each query run, before SQL is
 * produced, so logging reaches that run's SQL output.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using LINQPad;
using LINQPad.Extensibility.DataContext;
using LINQPad.Uncapsulator;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;

namespace LINQPad.Drivers.EFCore
{
	internal static class EFHelper
	{
		/// <summary>
		/// Folder under the system temp path named "LINQPad" plus the major version; for major
		/// version 8 the name would be LINQPad8.
		/// </summary>
		internal static string TempFolder
		{
			get
			{
				return Path.Combine(Path.GetTempPath(), "LINQPad" + LINQPad.Internal.Diagnostics.LINQPadMajorVersion);
			}
		}

		/// <summary>
		/// Static, so it is shared by every context in the process; below EF 3 it stops the
		/// provider from being added more than once.
		/// </summary>
		private static bool _addedLogger;
		
		public static void InitializeContext(IConnectionInfo cxInfo, object context, QueryExecutionManager executionManager, Version efVersion)
		{
			// On the first call the provider is added for any version; from EF 3 on the flag is
			// ignored and the provider is added to each context's logger factory on every call.
			if (!_addedLogger || efVersion.Major >= 3)
			{
				_addedLogger = true;
				
				var loggerFactory = ((DbContext)context).GetService<ILoggerFactory>();

				loggerFactory.AddProvider(EFLINQPadProvider.Instance);
			}
            
			// The logger's writer is static, so it is reassigned on each run to send SQL to the
			// current query's SQL translation output.
			EFLINQPadlogger.TextWriter = executionManager.SqlTranslationWriter;

			#region Trace Logger for ODP.NET (7.x)

			// Clear the trace listeners on each run when using Oracle with EF Core 7

			if (efVersion.Major == 7 && cxInfo.EFProvider(false)?.Database.IsOracle() == true)
			{
				Trace.Listeners.Clear();
			}

			#endregion
		}
		/// <summary>
		/// INavigation instances take the version check; anything else, such as a skip navigation,
		/// always takes the reflective path.
		/// </summary>
		static bool IsCollection(object nav, bool inverse, int efVersion) => nav is INavigation navigation ? IsCollection(navigation, inverse, efVersion) : IsCollectionNew(nav, inverse);
		static bool IsCollection(INavigation nav, bool inverse, int efVersion)
		{
			// Below EF 7 the typed INavigation members are read directly; from 7 on they are read
			// through Uncapsulate.
			if(efVersion < 7) return IsCollectionLegacy(nav, inverse);
			else return IsCollectionNew(nav, inverse);
		}
		static bool IsCollectionLegacy(INavigation nav, bool inverse)
		{
			// With inverse set, the other end of the relationship is tested; with no inverse, it is
			// treated as a reference.
			if(inverse)	return nav.Inverse?.IsCollection ?? false;
			return nav.IsCollection;
		}
		static bool IsCollectionNew(object nav, bool inverse)
		{
			// Members are read through INavigation when the object implements it, otherwise
			// through ISkipNavigation.
			string typeName = nav.GetType().GetInterface("INavigation") != null ? "INavigation" : "ISkipNavigation";
			dynamic navD = nav.Uncapsulate(true, true).CastTo(typeName);
			
			// With no inverse, the other end of the relationship is treated as a reference.
			if(inverse)
			{
				// A navigation with no inverse returns false here, so the far end counts as a
				// reference.
				if((bool)navD.Inverse.IsNull()) return false;
				navD = navD.Inverse;
			}
			return (bool)navD.IsCollection;
		}
		
		static IEntityType FindMatchingEntityType(object nav, int efVersion) => nav is INavigation navigation ? FindMatchingEntityType(navigation, efVersion) : FindMatchingEntityTypeNew(nav);
		static IEntityType FindMatchingEntityType(INavigation nav, int efVersion)
		{
			if(efVersion < 7) return FindMatchingEntityTypeLegacy(nav);
			else return FindMatchingEntityTypeNew(nav);
		}
		static IEntityType FindMatchingEntityTypeLegacy(INavigation f) {
			// Uses the declaring type of the inverse when one exists, else the foreign key's
			// declaring type; the result becomes the child item's Tag and so decides its
			// hyperlink.
			return ((dynamic)f.Inverse)?.DeclaringEntityType ?? f.ForeignKey.DeclaringEntityType;
		}
		static IEntityType FindMatchingEntityTypeNew(object nav) {
			string typeName = nav.GetType().GetInterface("INavigation") != null ? "INavigation" : "ISkipNavigation";
			dynamic navD = nav.Uncapsulate(true, true).CastTo(typeName);
			
			// Both the inverse and its declaring type must be non-null before the inverse path is
			// taken; otherwise the foreign key supplies the type.
			if(!(bool)navD.Inverse.IsNull() && !(bool)navD.Inverse.DeclaringEntityType.IsNull()) {
				return (IEntityType)navD.Inverse.DeclaringEntityType.ToObject();
			} else {
				return (IEntityType)navD.ForeignKey.DeclaringEntityType.ToObject();
			}
		}
		
		public static List<ExplorerItem> GetSchema(IConnectionInfo cxInfo, Type customType, object dbContextInstance)
		{
			var context = (DbContext)dbContextInstance;
			// Maps each DbSet<T> property of the context type by T; when two properties share a T,
			// FirstOrDefault below picks the first.
			ILookup<Type, PropertyInfo> propLookup = customType.GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)).ToLookup(p => p.PropertyType.GetGenericArguments().First());
			// Major version of the EF Core assembly actually loaded, which selects legacy or
			// reflective paths.
			int efVersion = typeof(DbContext).Assembly.GetName().Version.Major;

			IEnumerable<object> GetAllNavigations(IEntityType et)
			{
				IEnumerable<object> navigations = (IEnumerable<object>)et.Uncapsulate(true, true).GetNavigations();
				// Skip navigations are only added from EF 6 on.
				if (efVersion < 6) return navigations;
				return navigations.Concat((IEnumerable<object>)et.Uncapsulate(false, false).GetSkipNavigations());
			}

			// Keys come from the first key GetKeys returns only; entities with no DbSet property
			// are named by CLR type and Dictionary<,>-typed ones are dropped; sorting puts
			// DbSet-backed entities first (false sorts before true), then orders by name ignoring
			// case.
			List<ExplorerItem> topLevelProps = context.Model.GetEntityTypes()
				.Select(et => new { et, keys = et.GetKeys().Select(k => k.Properties).Take(1).SelectMany(x => x).ToArray() })
				.Select(c => new { c.et, c.keys, clrType = (Type)c.et.Uncapsulate(true, true).ClrType })
				.Select(c => new { c.et, c.keys, c.clrType, prop = propLookup[c.clrType].FirstOrDefault() })
				.Select(c => new { c.et, c.keys, c.clrType, c.prop, entityName = c.prop?.Name ?? c.clrType.Name })
				.Where(c => c.prop != null || !c.clrType.IsGenericType || c.clrType.GetGenericTypeDefinition() != typeof(Dictionary<,>))
				.OrderBy(c => c.prop == null)
				.ThenBy(c => c.entityName.ToLowerInvariant())
				.Select(c =>
				{
					// Only DbSet-backed entities get the Table icon and IsEnumerable; editing is
					// offered only when a primary key exists.
					var entityItem = new ExplorerItem(c.entityName, ExplorerItemKind.QueryableObject, c.prop == null ? ExplorerIcon.Box : ExplorerIcon.Table)
					{
						Tag = c.et,
						DragText = c.entityName,
						IsEnumerable = c.prop != null,
						SupportsDataEditing = c.et.FindPrimaryKey() != null
					};

					// Scalar properties are labelled "Name (Type)" and get the Key icon when in
					// that first key; navigation icons come from both ends, e.g. Orders as a
					// collection whose inverse is a reference gives OneToMany, both collections
					// give ManyToMany, neither gives OneToOne.
					entityItem.Children = ((IEnumerable<IProperty>)c.et.Uncapsulate(false, false).GetProperties())
						.Select(p => new { p, pu = p.Uncapsulate(true, true) })
						.Select(p => new ExplorerItem((string)p.pu.Name + " (" + DataContextDriver.FormatTypeName((Type)p.pu.ClrType, false) + ")", ExplorerItemKind.Property, c.keys.Contains(p.p) ? ExplorerIcon.Key : ExplorerIcon.Column) { DragText = (string)p.pu.Name })
						.Concat(GetAllNavigations(c.et)
							.Select(f => new { f, fu = f.Uncapsulate(true, true) })
							.Select(i => new { i, isCollection = IsCollection(i.f, false, efVersion) })
							.Select(k => new { k, isInverseCollection = IsCollection(k.i.f, true, efVersion) })
							.Select(r => new ExplorerItem((string)r.k.i.fu.Name, r.k.isCollection ? ExplorerItemKind.CollectionLink : ExplorerItemKind.ReferenceLink, r.k.isCollection && r.isInverseCollection ? ExplorerIcon.ManyToMany : r.k.isCollection ? ExplorerIcon.OneToMany : r.isInverseCollection ? ExplorerIcon.ManyToOne : ExplorerIcon.OneToOne) { Tag = FindMatchingEntityType(r.k.i.f, efVersion), DragText = (string)r.k.i.fu.Name }))
						.ToList();
					return entityItem;
				})
				.ToList();

			// Groups items by their IEntityType Tag so navigation children can find their target
			// item.
			ILookup<object, ExplorerItem> itemsByTag = topLevelProps.ToLookup(x => x.Tag);

			// Runs after all top-level items exist; a navigation whose target entity was filtered
			// out gets a null hyperlink.
			foreach (ExplorerItem entityItem in topLevelProps)
				foreach (ExplorerItem relItem in entityItem.Children)
					if (relItem.Tag is IEntityType)
						relItem.HyperlinkTarget = itemsByTag[relItem.Tag].FirstOrDefault();

			// Groups by the Category attribute on the DbSet property; entities without a DbSet
			// property or attribute fall under the null key.
			IGrouping<string, ExplorerItem>[] groups = topLevelProps
				.Select(e => new { e, et = (IEntityType)e.Tag })
				.Select(c => new { c.e, clrType = (Type)c.et.Uncapsulate(true, true).ClrType })
				.Select(c => new { c.e, prop = propLookup[c.clrType].FirstOrDefault() })
				.GroupBy(c => c.prop?.GetCustomAttribute<CategoryAttribute>(true)?.Category, c => c.e)
				.ToArray();

			IGrouping<string, ExplorerItem> ungroupedItems = groups.FirstOrDefault(g => g.Key == null);

			IEnumerable<ExplorerItem> categories = groups.Where(g => g.Key != null).Select(g => new ExplorerItem(g.Key, ExplorerItemKind.Category, ExplorerIcon.Schema) { Children = g.ToList() });

			// Category nodes come first, then uncategorised entities follow at top level.
			return ungroupedItems == null ? categories.ToList() : categories.Concat(ungroupedItems).ToList();
		}

		public static void PreprocessObjectToWrite(ref object objectToWrite, ObjectGraphInfo info)
		{
			if (objectToWrite == null)
				return;

			object entity = objectToWrite;
			Type type = entity.GetType();
			Type genericType = type.IsGenericType ? type.GetGenericTypeDefinition() : null;

			// DbSet or DebugView types, found by walking the generic definition's base types, are
			// collapsed into an on-demand link such as "DbSet<Customer>" or plain metatext, unless
			// they are the root or sit directly in a DumpContainer.
			if (genericType != null && info.ParentHierarchy.Any() && !(info.ParentHierarchy.First() is DumpContainer)
			    && Descend(genericType, x => x.BaseType).Any (x => x.Name == "DbSet`1" || x.Name == "DebugView`1"))
			{
				objectToWrite =
					info.Interactive
						? Util.OnDemand(genericType.Name.Split('`').First() + "<" + type.GetGenericArguments()[0].Name + ">", () => entity)
						: Util.Metatext("DbSet<>");
			}
			else if (type.IsValueType || type.IsPrimitive || type.Namespace == "System")
			{
				// Value types, primitives and System-namespace types are written unchanged.
				return;
			}
			else
			{
				// The change-tracking context is reached through a non-public LazyLoader property
				// and its Context; without one the object is written as is.
				PropertyInfo lazyLoaderProperty =
					type.GetProperty("LazyLoader", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

				object lazyLoader = lazyLoaderProperty?.GetValue(entity);

				PropertyInfo contextProperty =
					lazyLoader?.GetType().GetProperty("Context", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

				DbContext context = contextProperty?.GetValue(lazyLoader) as DbContext;
				if (context == null)
					return;

				var loaded = new Dictionary<string, bool>();
				IEnumerable<PropertyInfo> properties;
				IDictionary<string, object> memberValues;

				if(context != null) 
				{
					// Navigation name to IsLoaded, taken from the change tracker entry.
					loaded = context.Entry(entity).Navigations.ToDictionary(n => (string)n.Uncapsulate(true, true).Metadata.PropertyInfo.Name, n => n.IsLoaded);
				}

				properties = type.GetProperties()
					.Where(prop => !prop.IsSpecialName && prop.Name != "LazyLoader");

				// The expando replaces the entity in the dump; __underlyingObject keeps the
				// original reference.
				memberValues = new ExpandoObject();
				memberValues["__underlyingObject"] = objectToWrite;

				// Plain properties are read now, while navigation values are read only when their
				// on-demand link is clicked, so dumping does not itself trigger lazy loads; loaded
				// ones are labelled "(loaded)".
				foreach (PropertyInfo prop in properties)
					if (!loaded.ContainsKey(prop.Name))
						memberValues[prop.Name] = prop.GetValue(entity, null);

				foreach (PropertyInfo prop in properties)
					if (loaded.TryGetValue(prop.Name, out bool isLoaded))
						memberValues[prop.Name] = isLoaded ? Util.OnDemand(prop.Name + " (loaded)", () => prop.GetValue(entity, null)) : Util.OnDemand(prop.Name, () => prop.GetValue(entity, null));
				
				objectToWrite = memberValues;
			}
		}

		public static IEntityType FindEntityType (this DbContext context, Type baseType)
		{
			int efVersion = typeof(DbContext).Assembly.GetName().Version.Major;
			
			// Below EF 6 the typed model call is used; newer versions call FindEntityType through
			// Uncapsulate.
			if (efVersion < 6) return FindEntityTypeUsingLegacyExtensionMethod(context, baseType);

			return (IEntityType)context.Model.Uncapsulate(true, true).FindEntityType(baseType);
		}

		static IEntityType FindEntityTypeUsingLegacyExtensionMethod(DbContext context, Type type) => context.Model.FindEntityType(type);
		static IEnumerable<INavigation> GetNavigationsUsingLegacyExtensionMethod(IEntityType type) => type.GetNavigations();

		/// <summary>
		/// Returns an adapter only if the current data context is a DbContext, the element type
		/// without proxy is mapped, and the data source is tied to that same context; any other
		/// case or a lookup exception yields null.
		/// </summary>
		public static SaveChangesAdapter CreateSaveChangesAdapter(Type elementType, object dataSource,
			object elementSample, object parent)
		{
			if (Util.CurrentDataContext is DbContext context && context is IDbContextDependencies dependencies)
			{
				elementType = elementType.WithoutEntityProxy();

				try
				{
					if (FindEntityType(context, elementType) == null)
						return null;
				}
				catch
				{
					return null;
				}

				object toTest = dataSource;

				// A List or HashSet with a parent is treated as a navigation collection, so the
				// parent entity is tested instead.
				if (parent != null && toTest.GetType().IsGenericType)
				{
					Type genericType = dataSource.GetType().GetGenericTypeDefinition();
					if (genericType == typeof (List<>) || genericType == typeof (HashSet<>))
						toTest = parent;
				}

				if (toTest is IQueryable queryable)
				{
					// The queryable must use the very query provider instance of this context;
					// compared by reference.
					object queryProvider = queryable.Uncapsulate(true, true).CastTo<IQueryable>().Provider.ToObject();
					object contextProvider = dependencies.Uncapsulate(true, true).CastTo<IDbContextDependencies>().QueryProvider.ToObject();
					if (queryProvider != contextProvider)
						return null;
				}
				else if (toTest == parent || elementType.IsAssignableFrom(toTest.GetType()))
				{
					// The entity must be tracked, not Detached, by this same context; Util.Try
					// turns an exception into null.
					var entry = Util.Try(() => context.Entry(toTest), (EntityEntry)null, false);
					if (entry == null || entry.State == EntityState.Detached || entry.Context != context)
						return null;
				}
				else if (elementSample != null)
				{
					// For other sources, a sample element must pass the same tracking test.
					var entry = Util.Try(() => context.Entry(elementSample), (EntityEntry)null, false);
					if (entry == null || entry.State == EntityState.Detached || entry.Context != context)
						return null;
				}
				else return null;

				return new EFSaveChangesAdapter(context, elementType, dataSource);
			}

			return null;
		}
		
		/// <summary>
		/// Lazily yields the item, then each result of descendFunc until it returns null; with x
		/// =&gt; x.BaseType on List&lt;&gt; it yields List&lt;&gt; and then Object.
		/// </summary>
		public static IEnumerable<T> Descend<T>(T item, Func<T, T> descendFunc) where T : class
		{
			while (item != null)
			{
				yield return item;
				item = descendFunc(item);
			}
		}

		/// <summary>True when a SQLite error says the database file could not be opened (it doesn't exist).</summary>
		internal static bool IsSqliteFileMissing(KnownDatabase database, string errorMessage) =>
			database == KnownDatabase.SQLite && errorMessage != null && errorMessage.Contains("unable to open database file", StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Error text naming the missing file path, paired with IsSqliteFileMissing.
		/// </summary>
		internal static string SqliteFileMissingMessage(string path) => $"The SQLite database file '{path}' does not exist.";
	}
}
