using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum DocumentModificationType {
		AutoComplete,
		AutoIndent,
		AutoReplace,
		ChangeCase,
		CommentLines,
		ConvertSpacesToTabs,
		ConvertTabsToSpaces,
		Cut,
		Delete,
		DragAndDrop,
		DuplicateLine,
		Enter,
		Indent,
		InsertCodeSnippetTemplate,
		InsertFile,
		OpenLine,
		Outdent,
		Paste,
		ToggleCase,
		TransposeCharacters,
		TransposeLines,
		TransposeWords,
		TrimTrailingWhitespace,
		Typing,
		UncommentLines,
		UpdateCodeSnippetTemplateFields,
	}

}
