using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum HtmlExportType {
		ClassBased,
		InlineFragment,
		/// <summary>A whole page whose tokens carry their own styles (the export treats every type but the two above so).</summary>
		FontTag,
	}

}
