namespace LINQPad.Extensibility.DataContext
{
	/// <summary>Where an object being written to the output sits in the object graph.</summary>
	public class ObjectGraphInfo
	{
		/// <summary>The objects above this one, innermost first.</summary>
		public IEnumerable<object> ParentHierarchy { get; set; } = [];
		/// <summary>True when the output can expand lazily (so navigation properties need not be loaded now).</summary>
		public bool Interactive { get; set; }
	}
}
