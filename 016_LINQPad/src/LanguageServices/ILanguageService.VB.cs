/*
 * Supplies the Visual Basic side of the Roslyn-backed query program: it creates a VB workspace,
 * parses query text into syntax trees and builds compilation options. Parse options depend on
 * whether the code is interactive (script) or regular. Compilation options are taken from the
 * ProgramInput flags: exe or library, optimisation, overflow checks, Option Strict and x86. Static
 * keyword arrays are handed to the base class, while classifying individual tokens uses Roslyn's
 * VB extension methods.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Reflection;
using System.Text;
using System.IO;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using OutputKind = Microsoft.CodeAnalysis.OutputKind;
using ReportDiagnostic = Microsoft.CodeAnalysis.ReportDiagnostic;

namespace LINQPad.LanguageServices
{
    class VBProgram : RoslynProgram
    {
        /// <summary>
        /// The optional parent is passed straight to the base constructor, and no VB-specific state
        /// is set up here.
        /// </summary>
        public VBProgram(ProgramInput input, VBProgram? parent = null) : base(input, parent)
        {
        }

        protected override AdhocWorkspace CreateWorkspace() => WorkspaceFactory(EditorLanguage.VisualBasic);

        /// <summary>
        /// When interactive is true the text parses as a script; when false the kind is
        /// default(SourceCodeKind), which is Regular. Parse mode keeps doc comments structured
        /// without reporting their warnings.
        /// </summary>
        public static VisualBasicParseOptions GetParseOptions(bool interactive) =>
            new(LanguageVersion.Latest,
                documentationMode: DocumentationMode.Parse, // The default is 'Diagnose', which causes lots of documentation warnings being reported
                kind: interactive ? SourceCodeKind.Script : default);

        protected override ParseOptions GetRoslynParseOptions(bool interactive) => GetParseOptions(interactive);
        /// <summary>
        /// Splitting on an empty separator array splits on whitespace, so each space-delimited word
        /// becomes one entry, and the segments join cleanly because each one but the last ends with
        /// a space.
        /// </summary>
        public static readonly string[] Keywords = ("AddHandler AddressOf Alias And AndAlso As Boolean ByRef Byte ByVal Call Case Catch CBool CByte CChar " +
          "CDate CDec CDbl Char CInt Class CLng CObj Const Continue CSByte CShort CSng CStr CType CUInt CULng CUShort Date Decimal Declare Default Delegate Dim " +
          "DirectCast Do Double Each Else ElseIf End Enum Erase Error Event Exit False Finally For Friend Function Get GetType GetXMLNamespace Global GoTo " +
          "Handles If Implements Imports In Inherits Integer Interface Is IsNot Let Lib Like Long Loop Me Mod Module MustInherit MustOverride MyBase MyClass " +
          "Namespace Narrowing New Next Not Nothing NotInheritable NotOverridable Object Of On Operator Option Optional Or OrElse Overloads Overridable " +
          "Overrides ParamArray Partial Private Property Protected Public RaiseEvent ReadOnly ReDim REM RemoveHandler Resume Return SByte Select Set Shadows " +
          "Shared Short Single Static Step Stop String Structure Sub SyncLock Then Throw To True Try TryCast TypeOf UInteger ULong UShort Using When While " +
          "Widening With WithEvents WriteOnly").Split(Array.Empty<char>());

        /// <summary>
        /// Because the string is split on whitespace, phrases such as "Order By" end up as two
        /// separate entries.
        /// </summary>
        public static readonly string[] ContextualKeywords = ("Ascending Aggregate Ansi Assembly Auto Binary Compare Custom Descending Distinct Equals " +
          "Explicit From Group Into IsFalse IsTrue Join Key Mid Off Order By Preserve Skip Strict Take Take Text Unicode Until Where")
          .Split(Array.Empty<char>());

        public override string SourceFileExtension => ".vb";
        protected override string LanguageName => "Visual Basic";
        public override string ImportKeyword => "import";

        /// <summary>
        /// The tree's path is the query's file name in a folder named after the assembly, so "q.dll" gives
        /// "q/LINQPadQuery.vb"; diagnostics and stack frames point at that name.
        /// </summary>
        protected internal override SyntaxTree CreateSyntaxTree(string source, string runtimeVersion, bool partialProgram, CancellationToken cancelToken) =>
            VisualBasicSyntaxTree.ParseText(source, GetParseOptions(partialProgram), QuerySourcePath, Encoding.UTF8, cancelToken);

        protected override CompilationOptions GetCompilationOptions()
        {
            // Defines the _MyType preprocessor symbol as "Console", which VB conditional
            // compilation can test.
            var defs = new[] { new KeyValuePair<string, object>("_MyType", "Console") };

            // These parse options travel inside the compilation options. They use
            // LanguageVersion.Default and Regular kind, unlike GetParseOptions, which uses Latest
            // and may use Script kind.
            var opts = new VisualBasicParseOptions(LanguageVersion.Default, documentationMode: DocumentationMode.Parse, kind: SourceCodeKind.Regular, preprocessorSymbols: defs);

            // Each setting maps one input flag to a compiler setting; for example, Optimize=false
            // gives a Debug build and X86=false gives AnyCpu. Option Infer and Option Explicit are
            // always on, and Option Compare Text is always off.
            var outputKind = Input.IsExe ? OutputKind.ConsoleApplication : OutputKind.DynamicallyLinkedLibrary;
            var scriptClassName = "Script";
            var optimize = Input.Optimize ? OptimizationLevel.Release : OptimizationLevel.Debug;
            var overflow = Input.CheckOverflow;
            var strict = Input.StrictVBMode ? OptionStrict.On : OptionStrict.Off;
            var infer = true;
            var optionExplicit = true;
            var optionCompareText = false;
            var platform = Input.X86 ? Platform.X86 : Platform.AnyCpu;

            // embedVbCoreRuntime embeds the VB core runtime in the output. The identity comparer
            // is then swapped for the desktop one, which applies desktop framework
            // assembly-unification rules when matching references.
            return new VisualBasicCompilationOptions(
                outputKind, scriptClassName: scriptClassName, globalImports: null, rootNamespace: null, optionStrict: strict, optionInfer: infer,
                optionExplicit: optionExplicit, optionCompareText: optionCompareText, parseOptions: opts, embedVbCoreRuntime: true, optimizationLevel: optimize, checkOverflow: overflow,
                moduleName: null, mainTypeName: null, cryptoKeyFile: null, delaySign: null, platform: platform, generalDiagnosticOption: ReportDiagnostic.Default
                , specificDiagnosticOptions: null, concurrentBuild: true, deterministic: false, xmlReferenceResolver: null, sourceReferenceResolver: null
                , metadataReferenceResolver: null
                , assemblyIdentityComparer: null).WithAssemblyIdentityComparer(DesktopAssemblyIdentityComparer.Default);
        }

        /// <summary>
        /// Token classification relies on Roslyn's VB syntax facts and not on the static arrays,
        /// which are only returned by the getters below.
        /// </summary>
        protected override bool IsKeyword(SyntaxToken token) => token.IsKeyword();
        protected override bool IsContextualKeyword(SyntaxToken token) => token.IsContextualKeyword();
        public override string[] GetKeywords() => Keywords;
        public override string[] GetContextualKeywords() => ContextualKeywords;

    }
}
