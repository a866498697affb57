using NuGet.Versioning;

namespace LINQPad.LanguageServices;

/// <summary>
/// How urgent the editor's suggestions at a place are, from none to an error's fix (and the program's own hints):
/// the bulb that the editor shows for them, and whether they show while the query runs, follow from it.
/// </summary>
public enum SuggestionKind { None, Suggestion, CodeFixWarning, CodeFixError, LINQPadSpecific }

/// <summary>
/// The code fixes and refactorings that the language services offer at a place of the query's text (the smart tag):
/// the range they apply to, how urgent they are, and each one's description and the change it makes when chosen.
/// </summary>
public class CodeChangeSuggestions
{
	public SuggestionKind Kind { get; init; }
	public int SmartTagOffset { get; init; }
	public int SmartTagLength { get; init; }
	/// <summary>The suggestions in menu order; a description of "-" is a separator.</summary>
	public IReadOnlyList<CodeChangeSuggestion> Suggestions { get; init; } = [];
}

public class CodeChangeSuggestion
{
	public string Description { get; init; }
	/// <summary>The suggestion adds a namespace import.</summary>
	public bool IsNamespace { get; init; }
	/// <summary>The selection is kept over the change.</summary>
	public bool RetainSelection { get; init; }
	/// <summary>Works out the change to make (when the suggestion is chosen); null makes none.</summary>
	public Func<CodeChangeTask> Todo { get; init; }
}

/// <summary>A change to the query's text and what goes with it.</summary>
public class CodeChangeTask
{
	/// <summary>Each edit's offset and length are in the text the suggestion was made for.</summary>
	public IReadOnlyList<TextReplacement> TextReplacements { get; init; } = [];
	public IReadOnlyList<string> NamespacesToAdd { get; init; } = [];
	public IReadOnlyList<(string PackageId, NuGetVersion Version)> PackagesToAdd { get; init; } = [];
	/// <summary>Runs before the edits are applied.</summary>
	public Action AdditionalAction { get; init; }
	/// <summary>The edited range is formatted after the change.</summary>
	public bool AutoFormatRequired { get; init; }
	/// <summary>A rename starts on the new symbol after the change.</summary>
	public bool RenameSymbolRequired { get; init; }
}

public record TextReplacement (int Offset, int CharsToRemove, string NewText);
