namespace LINQPad.LanguageServices;

/// <summary>The languages that Roslyn workspaces are made for.</summary>
public enum EditorLanguage { CSharp, VisualBasic, VB = VisualBasic }
