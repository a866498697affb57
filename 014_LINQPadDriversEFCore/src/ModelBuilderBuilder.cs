/*
 * Collects per-entity configuration lines as C# source text, grouped by TypeBuilder, so that
 * ToString emits one modelBuilder.Entity<Name>(entity => { ... }); block per entity.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LINQPad.Drivers.CSharpCodeBuilder;

namespace LINQPad.Drivers.EFCore
{
	class ModelBuilderBuilder
	{
		public void Add(TypeBuilder entityType, string expression) {
			if (!_modelBuildingCode.TryGetValue(entityType, out var sb))
				_modelBuildingCode.Add(entityType, sb = new StringBuilder());

			// The expression is joined directly after "entity" with no separator, so
			// ".ToTable(\"X\")" becomes "\tentity.ToTable(\"X\");".
			sb.AppendLine("\tentity" + expression + ";");
		}

		public override string ToString()
			=> string.Join("\r\n\r\n", _modelBuildingCode.Select(c => $"modelBuilder.Entity<{c.Key.Name}>(entity =>\r\n{{\r\n{c.Value}}});"));

		Dictionary<TypeBuilder, StringBuilder> _modelBuildingCode = new Dictionary<TypeBuilder, StringBuilder>();
	}
}
