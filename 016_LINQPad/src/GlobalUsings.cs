// The files of this part rely on these usings (they were global in the project they came from).
global using System.Collections.Immutable;
global using System.ComponentModel;
global using System.Reflection;
global using Microsoft.CodeAnalysis;
global using CSharpSyntaxFactory = Microsoft.CodeAnalysis.CSharp.SyntaxFactory;
global using VisualBasicSyntaxFactory = Microsoft.CodeAnalysis.VisualBasic.SyntaxFactory;
