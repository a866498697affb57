using System;
using System.Reflection;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.EFCore
{
	internal abstract class EFTypeMap : DbTypeMap
    {
        static Type? _geometryType, _hierarchyType;
        static Assembly? _spatialAssembly, _hierarchyAssembly;

        // Implementation overridden in child classes if necessary
        public virtual bool SupportsSpatialTypes => false;
        public virtual bool SupportsHierarchyID(EFProvider provider) => false;

        /// <summary>
        /// Resolved lazily and cached, so the spatial assembly loads only when a spatial column
        /// actually needs mapping.
        /// </summary>
        private static Type ResolveGeometryType() => _geometryType ??= ResolveSpatialAssembly().GetType("NetTopologySuite.Geometries.Geometry")!;
        private static Type ResolveHierarchyType() => _hierarchyType ??= ResolveHierarchyAssembly().GetType("Microsoft.EntityFrameworkCore.HierarchyId")!;

        private static Assembly ResolveSpatialAssembly() => _spatialAssembly ??= LINQPad.Util.AssemblyLoadContext.LoadFromAssemblyName(new AssemblyName("NetTopologySuite"));
        private static Assembly ResolveHierarchyAssembly() => _hierarchyAssembly ??= LINQPad.Util.AssemblyLoadContext.LoadFromAssemblyName(new AssemblyName("Microsoft.EntityFrameworkCore.SqlServer.Abstractions"));
		
		public EFTypeMap(params DbTypeInfo[] elements)
            : base(elements)
		{
        }

        public override DbTypeInfo GetDbTypeInfo(string dbTypeName, IConnectionInfo cxInfo)
		{
            if(SupportsSpatialTypes)
            {
                var lower = dbTypeName.ToLowerInvariant();

                // Geography and geometry both map to the single Geometry type, but only when
                // spatial types are enabled for the connection.
                if ((lower == "geography" || lower == "geometry") && cxInfo.EFDynamicProps().EnableSpatialTypes)
                    return new DbTypeInfo(dbTypeName, ResolveGeometryType(), false, false);
            }

            if (dbTypeName.ToLowerInvariant() == "hierarchyid" && cxInfo.EFDynamicProps().EnableHierarchyID && SupportsHierarchyID(cxInfo.EFProvider(false)))
                return new DbTypeInfo(dbTypeName, ResolveHierarchyType(), false, false);

			return base.GetDbTypeInfo(dbTypeName, cxInfo);
		}
	}
}
