namespace LINQPad.LanguageServices;

/// <summary>The languages of the editor's services: Roslyn workspaces are made for C# and VB; SQL that converts to C# (TSQLForCSharp) and plain text have none.</summary>
public enum EditorLanguage { CSharp, VisualBasic, VB = VisualBasic, PlainText, TSQLForCSharp }
