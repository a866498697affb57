namespace LINQPad.Extensibility.DataContext
{
	/// <summary>
	/// How an object is shown in a grid panel (Explore, or IRuntimeUIServices.DisplayInGrid): the panel's
	/// title, which members become columns, and the dump options that override the defaults
	/// (<see cref="DumpOptions.Default"/>) for this grid. Parent is the object the explored value was
	/// reached from, so that a driver's SaveChangesAdapter can add new rows to it.
	/// </summary>
	public class GridOptions
	{
		public string PanelTitle { get; set; }

		/// <summary>Show the object as it is: JSON documents are not turned into formatted text.</summary>
		public bool Raw { get; set; }

		public string[] MembersToExclude { get; set; }

		/// <summary>When set, only these members appear, in this order (public or not).</summary>
		public string[] MembersToInclude { get; set; }

		public bool IncludePrivateMembers { get; set; }

		/// <summary>Null follows the dump options (and the grid's own choice when those say nothing).</summary>
		public bool? AlphabetizeMembers { get; set; }

		public object Parent { get; set; }

		/// <summary>Formats of dates and numbers; null for the dump options' formats.</summary>
		public DumpFormatStrings FormatStrings { get; set; }

		/// <summary>Null follows the dump options, then the user's option.</summary>
		public bool? UseInvariantCultureForNumbers { get; set; }
	}
}
