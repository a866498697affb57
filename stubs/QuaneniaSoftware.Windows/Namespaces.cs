// Stands in for the namespaces of the suite that the GUI's files (010) import but from which this stand-in has no
// type yet: each is declared by an empty NamespaceDoc class (the usual place for a namespace's documentation), so
// that those using lines resolve. A type added to one of these namespaces later makes its line here unneeded.

namespace QuaneniaSoftware.Text.CodeCompletion { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Text.CodeCompletion.CSharp { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Text.Languages.CSharp.Implementation { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Text.Languages.CSharp.Implementation.Parser { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Text.Parsing.LLDom.Expressions { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Text.Parsing.LLParser { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Text.References { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Text.RegularExpressions { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Text.Scoping { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Text.Searching { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Text.Searching.Implementation { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Text.Tagging { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Text.Tagging.Implementation { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Text.Utility { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Windows.Controls.DataGrid.Logic { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Windows.Controls.Docking { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Windows.Controls.Docking.Serialization { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Windows.Controls.Rendering { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Commands { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Margins { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Windows.Extensions { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Windows.Input { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Windows.Media { public static class NamespaceDoc { } }
namespace QuaneniaSoftware.Windows.Media.Animation { public static class NamespaceDoc { } }
