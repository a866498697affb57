/*
 * Registers a design-time IPluralizer that pluralizes and singularizes through Humanizer only when
 * the matching static flag is set. Otherwise names pass through unchanged, and a null inflector
 * result falls back to the input name.
 */
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.DependencyInjection;
using Inflector = Humanizer.InflectorExtensions;


namespace LINQPad.Drivers.EFCore
{
	public class LINQPadDesignTimeServices : IDesignTimeServices
	{
		public void ConfigureDesignTimeServices(IServiceCollection services) {
			services.AddSingleton<IPluralizer, Pluralizer>();
		}
	}

	
#region Code generation helpers
	
	public class Pluralizer : IPluralizer
	{
		public static bool EnablePluralize;
		public static bool EnableSingularize;


		public string Pluralize(string name) {
			return !EnablePluralize ? name : (Inflector.Pluralize(name) ?? name);
		}

		public string Singularize(string name) {
			return !EnableSingularize ? name : (Inflector.Singularize(name) ?? name);
		}
	}
	
#endregion
}
