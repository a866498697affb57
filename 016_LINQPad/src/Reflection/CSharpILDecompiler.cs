using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.DebugInfo;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.IL;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.CSharp.OutputVisitor;
using LINQPad.IO;

namespace LINQPad.Reflection;

public class CSharpILDecompiler : IDisposable, ICSharpILDecompiler
{
	/// <summary>
	/// Owned by this instance and released in Dispose.
	/// </summary>
	PEFile _peFile;
	CSharpDecompiler _decompiler;
	IDebugInfoProvider _debugInfoProvider;
	/// <summary>
	/// Set only when a MyExtensions copy is made; otherwise null, so Dispose has nothing to delete.
	/// </summary>
	TempFileRef _tempAssemblyFile;

	public void Dispose ()
	{
		_peFile?.Dispose ();
		_tempAssemblyFile?.DeleteNow ();
	}

	public CSharpILDecompiler (string assemblyFile, Stream pdbStream)
	{
		// Reads the portable PDB metadata from the supplied stream; the PE file itself is opened
		// separately below.
		var metadataReaderProvider = MetadataReaderProvider.FromMetadataStream (pdbStream, MetadataStreamOptions.Default, 0);
		var metaDataReader = metadataReaderProvider.GetMetadataReader (MetadataReaderOptions.ApplyWindowsRuntimeProjections);
		var fileNameForDecompiler = assemblyFile;

		// If we've been handed something that came from an appdomain base directory, the decompiler might get cranky if we give it a path to that file that is locked,
		// so copy it somewhere else just for decompiling if we're dealing with MyExtensions.
		if (MyExtensionsManager.IsMyExtensions (assemblyFile))
		{
			_tempAssemblyFile = TempFileRef.GetRandom ("Decompile", ".dll");

			fileNameForDecompiler = _tempAssemblyFile.FullPath;
			
			// Overwrites any existing file at the temp path, and the copy goes through
			// Retry.LocalFileIO with a count of 3.
			Retry.LocalFileIO (() => File.Copy (assemblyFile, _tempAssemblyFile.FullPath, true), 3);
		}

		_peFile = new PEFile (fileNameForDecompiler, PEStreamOptions.Default, MetadataReaderOptions.ApplyWindowsRuntimeProjections);
		_debugInfoProvider = new PortablePdbDebugInfoProvider (metaDataReader, fileNameForDecompiler);
		_decompiler = new CSharpDecompiler (_peFile, new LINQPadAssemResolver (), DecompilerSettings)
		{
			DebugInfoProvider = _debugInfoProvider
		};
	}

	/// <summary>
	/// The token must identify a MethodDefinition; the explicit handle cast throws
	/// InvalidCastException for any other kind of token.
	/// </summary>
	public void Decompile (TextWriter codeWriter, int methodMetadataToken)
	{
		var methodHandle = (MethodDefinitionHandle) MetadataTokens.Handle (methodMetadataToken);
		var syntaxTree = _decompiler.Decompile (methodHandle);
		// Takes the last child of the tree's last top-level node and uses it only if it is a
		// BlockStatement; any other shape writes nothing.
		var methodDecl = syntaxTree.Children.LastOrDefault ()?.Children.LastOrDefault () as BlockStatement;

		if (methodDecl == null)
			return;

		// A new token writer per call carries this method's token into every data-metatoken
		// attribute.
		var csharpOutput = new CSharpOutputVisitor (new HtmlTokenWriter (codeWriter, methodMetadataToken), FormattingOptions);

		// Only the body's statements are written, so the signature and outer braces never appear
		// in the output.
		foreach (var childStatement in methodDecl.Statements)
			childStatement.AcceptVisitor (csharpOutput);
	}

	static readonly CSharpFormattingOptions FormattingOptions = CreateFormattingOptions ();

	/// <summary>
	/// Allman layout with a space before call and declaration parentheses, e.g. "Foo (x)" rather
	/// than "Foo(x)".
	/// </summary>
	static CSharpFormattingOptions CreateFormattingOptions ()
	{
		var formattingOptions = FormattingOptionsFactory.CreateAllman ();

		formattingOptions.SpaceBeforeMethodCallParentheses = formattingOptions.SpaceBeforeMethodDeclarationParentheses = true;

		return formattingOptions;
	}

	static readonly DecompilerSettings DecompilerSettings = new DecompilerSettings (LanguageVersion.CSharp1)
	{
		ArrayInitializers = true,               // turns new[] { ... } into just { ... }
		AutomaticEvents = false,                // produces `event` keywords
		DecimalConstants = false,               // produces [DecimalConstant] attributes
		FixedBuffers = false,                   // produces fixed { } blocks
		UsingStatement = false,                // produces using () {} statements
		SwitchStatementOnString = false,        // produces weird syntax that doesn't typecheck
		LockStatement = false,                  // produces lock {} blocks
		ForStatement = false,                   // produces for {} statements
		ForEachStatement = false,               // produces foreach {} statements
		SparseIntegerSwitch = false,            // produces @switch functions
		DoWhileStatement = false,               // produces do while statements
		StringConcat = false,                   // uses calls to string.Concat rather than +
		UseRefLocalsForAccurateOrderOfEvaluation = true,    // use ref locals to mimic the original ordering when compiled
		InitAccessors = true,			// show init; with property syntax
		FunctionPointers = false,		// don't use function pointer syntax as it's hardly used
		NativeIntegers = false			// show nint/nuint types
	};
}

/// <summary>
/// Tracks two flags: isAtStartOfLine puts a three-space margin at the start of each line, and
/// needsIndent adds five non-breaking spaces per Indentation level once after each line break.
/// </summary>
class HtmlTokenWriter : TextWriterTokenWriter
{
	TextWriter _writer;

	/// <summary>
	/// Set by NewLine and by line-ending comments, then cleared by the next WriteIndentation.
	/// </summary>
	bool needsIndent;
	
	/// <summary>
	/// An empty string stays empty, a bare CRLF becomes a &lt;br /&gt;, and anything else is
	/// HTML-encoded with its whitespace preserved.
	/// </summary>
	string Escape (string s) => s == ""
		? ""
		: s == "\r\n"
			? "<br />"
			: global::Hyperlinq.HtmlEncoder.EncodeWithWhitespace (s);
	
	/// <summary>
	/// The CSS class is written without escaping, so callers pass only fixed class names.
	/// </summary>
	void WriteEscaped (string s, string cssClass = null)
	{
		if (cssClass != null)
			_writer.Write ("<span class='" + cssClass + "'>");
		
		_writer.Write (Escape (s));
		
		if (cssClass != null)
			_writer.Write ("</span>");
	}
	
	/// <summary>
	/// With an empty string this emits just the &lt;br /&gt;, which is how NewLine ends a line.
	/// </summary>
	void WriteLineEscaped (string s)
	{
		_writer.Write (Escape (s));
		_writer.WriteLine ("<br />");
	}
	
	int _methodMetadataToken;
	
	/// <summary>
	/// Starts true so the very first output gets the margin.
	/// </summary>
	bool isAtStartOfLine = true;

	public HtmlTokenWriter (TextWriter writer, int methodMetadataToken) : base (writer)
	{
		_writer = writer;
		_methodMetadataToken = methodMetadataToken;
	}

	/// <summary>
	/// Captures atStart before indenting without the margin, so the margin is written inside this
	/// node's span; each span opened here is closed by EndNode, nesting spans like the syntax tree.
	/// </summary>
	public override void StartNode (AstNode node)
	{
		var atStart = isAtStartOfLine;

		WriteIndentation (true);

		var il = node.Annotations.OfType<ILInstruction> ().FirstOrDefault();
		
		_writer.Write ("<span");
		
		// The node is tagged only if its IL instruction has a non-negative offset and no child
		// instruction starts at that same offset; e.g. an instruction at offset 12 whose child
		// also starts at 12 gets a plain span.
		if (il != null && il.StartILOffset >= 0 && !il.Children.Any (c => c.StartILOffset == il.StartILOffset)) // LPR5 LR-233 'children optimization'
			_writer.Write ($" class='ilElement' data-kind='csharp' data-metatoken='{_methodMetadataToken}' data-il='{il.StartILOffset}'>");
		else
			_writer.Write (">");

		if (atStart)
			WriteMargin ();
	}

	public override void EndNode (AstNode node)
	{
		_writer.Write ("</span>");
	}

	public override void Space ()
	{
		WriteIndentation ();
		_writer.Write (" ");
	}

	/// <summary>
	/// Line comments and documentation comments end with a &lt;br /&gt; and set both flags, so the
	/// next token starts a fresh, indented line; block comments leave the position on the current
	/// line.
	/// </summary>
	public override void WriteComment (CommentType commentType, string content)
	{
		WriteIndentation ();
		_writer.Write ("<span class='comment'> ");

		switch (commentType)
		{
			case CommentType.SingleLine:
				WriteEscaped ("//");
				WriteLineEscaped (content);
				needsIndent = true;
				isAtStartOfLine = true;
				break;
			case CommentType.MultiLine:
				WriteEscaped ("/*");
				WriteEscaped (content);
				WriteEscaped ("*/");
				isAtStartOfLine = false;
				break;
			case CommentType.Documentation:
				WriteEscaped ("///");
				WriteLineEscaped (content);
				needsIndent = true;
				isAtStartOfLine = true;
				break;
			case CommentType.MultiLineDocumentation:
				WriteEscaped ("/**");
				WriteEscaped (content);
				WriteEscaped ("*/");
				isAtStartOfLine = false;
				break;
			default:
				WriteEscaped (content);
				break;
		}

		_writer.Write ("</span>");
	}

	public override void WriteIdentifier (Identifier identifier)
	{
		WriteIndentation ();

		// Verbatim identifiers and identifiers that match keywords get an '@' prefix, e.g. a name
		// "class" prints as @class.
		if (identifier.IsVerbatim || CSharpOutputVisitor.IsKeyword (identifier.Name, identifier))
			WriteEscaped ("@");
		
		var name = EscapeIdentifier (identifier.Name);
		
		WriteEscaped (name);

		isAtStartOfLine = false;
	}

	public override void WriteInterpolatedText (string text)
	{
		WriteEscaped (ConvertString (text));
	}

	public override void WriteKeyword (Role role, string keyword)
	{
		WriteIndentation ();
		WriteEscaped (keyword, "keyword");
		isAtStartOfLine = false;
	}

	public override void WritePreProcessorDirective (PreProcessorDirectiveType type, string argument)
	{
		// Forces a line break first so the directive starts at the left of its own line.
		if (!isAtStartOfLine)
		{
			NewLine(); // pre-processor directive must start on its own line
		}
		WriteIndentation ();
		WriteEscaped ("#");
		// The enum name is lowercased, e.g. If prints as "#if".
		var directiveWord = type.ToString ().ToLowerInvariant();
		WriteEscaped (directiveWord);
		if (!string.IsNullOrEmpty(argument))
		{
			Space();
			WriteEscaped(argument);
		}
		NewLine ();
	}

	public override void WritePrimitiveType (string type)
	{
		WriteEscaped (type);

		// A primitive type written as "new" is followed by "()".
		if (type == "new")
			WriteEscaped ("()");
	}

	void WriteNumber (object number)
	{
		WriteEscaped (number.ToString (), "number");
	}
	
	/// <summary>
	/// null and bool print as keyword spans, strings and chars are escaped by the base class and
	/// put in "string" spans, and numbers use the invariant culture.
	/// </summary>
	public override void WritePrimitiveValue (object value, LiteralFormat format = LiteralFormat.None)
	{
		if (value == null) {
			WriteEscaped ("null", "keyword");
			return;
		}
		if (value is bool) {
			if ((bool)value) {
				WriteEscaped ("true", "keyword");
			} else {
				WriteEscaped ("false", "keyword");
			}
			return;
		}

		if (value is string s) {
			WriteEscaped ("\"" + ConvertString (s) + "\"", "string");
			return;
		}

		if (value is char) {
			WriteEscaped ("'" + ConvertCharLiteral ((char)value) + "'", "string");
			return;
		}

		if (value is decimal) {
			WriteNumber (((decimal)value).ToString (NumberFormatInfo.InvariantInfo) + "m");
			return;
		}

		if (value is float) {
			var f = (float)value;
			// Infinities and NaN are written as member accesses such as float.NaN, since they have
			// no literal form.
			if (float.IsInfinity (f) || float.IsNaN (f)) {
				WriteEscaped ("float", "keyword");
				WriteToken (Roles.Dot, ".");
				if (float.IsPositiveInfinity (f))
					WriteEscaped ("PositiveInfinity");
				else if (float.IsNegativeInfinity (f))
					WriteEscaped ("NegativeInfinity");
				else
					WriteEscaped ("NaN");
			} else {
				var val = f.ToString ("R", NumberFormatInfo.InvariantInfo) + "f";
				// Negative zero is detected with 1/f being negative infinity; if "R" formatting
				// dropped the sign, "-" is added so -0.0f prints as "-0f".
				if (f == 0 && 1 / f == float.NegativeInfinity && !val.StartsWith ("-"))
					val = "-" + val;
				WriteNumber (val);
			}
			return;
		}

		if (value is double) {
			double f = (double)value;
			if (double.IsInfinity (f) || double.IsNaN (f)) {
				WriteEscaped ("double", "keyword");
				WriteToken (Roles.Dot, ".");
				if (double.IsPositiveInfinity (f))
					WriteEscaped ("PositiveInfinity");
				else if (double.IsNegativeInfinity (f))
					WriteEscaped ("NegativeInfinity");
				else
					WriteEscaped ("NaN");
			} else {
				var number = f.ToString ("R", NumberFormatInfo.InvariantInfo);
				if (f == 0 && 1 / f == double.NegativeInfinity && !number.StartsWith ("-"))
					number = "-" + number;
				// A whole double such as 3 becomes "3.0" so the literal stays a double; exponent
				// forms like "1E+20" are left as they are.
				if (number.IndexOf ('.') < 0 && number.IndexOf ('E') < 0)
					number += ".0";
				WriteNumber (number);
			}
			return;
		}

		if (value is IFormattable) {
			StringBuilder b = new StringBuilder ();
			// Hex format gives "0x" plus uppercase hex digits, and the suffixes are then added,
			// e.g. ulong 5 prints as "5uL".
			if (format == LiteralFormat.HexadecimalNumber) {
				b.Append ("0x");
				b.Append (((IFormattable)value).ToString ("X", NumberFormatInfo.InvariantInfo));
			} else {
				b.Append (((IFormattable)value).ToString (null, NumberFormatInfo.InvariantInfo));
			}
			if (value is uint || value is ulong) {
				b.Append ("u");
			}
			if (value is long || value is ulong) {
				b.Append ("L");
			}
			// Gets the "number" class only when TypeUtil.IsNumeric accepts the runtime type;
			// otherwise it is written unstyled.
			WriteEscaped (b.ToString (), TypeUtil.IsNumeric (value.GetType ()) ? "number" : null);
		} else {
			WriteEscaped (value.ToString ());
		}
	}

	public override void WriteToken (Role role, string token)
	{
		WriteIndentation ();
		WriteEscaped(token);
		isAtStartOfLine = false;
	} 

	public override void NewLine ()
	{
		WriteLineEscaped("");
		needsIndent = true;
		isAtStartOfLine = true;
	}

	public override void Indent () => Indentation++;
	public override void Unindent () => Indentation--;
	
	protected void WriteIndentation () => WriteIndentation (withoutMargin: false);

	/// <summary>
	/// Writes the margin first unless asked not to, then the indentation at most once per line,
	/// because needsIndent is cleared here.
	/// </summary>
	void WriteIndentation (bool withoutMargin)
	{
		if (!withoutMargin)
			WriteMargin();

		if (needsIndent)
		{
			needsIndent = false;

			for (var i = 0; i < Indentation; i++)
				_writer.Write ("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
		}
	}
	
	void WriteMargin()
	{
		// Writes the margin once per line, since it clears isAtStartOfLine.
		if (!isAtStartOfLine)
			return;
		
		_writer.Write("&nbsp;&nbsp;&nbsp;");
		isAtStartOfLine = false;
	}
}

/// <summary>
/// Both synchronous members block on their async versions. Assemblies are loaded by simple name
/// through Util.AssemblyLoadContext and then reopened from their file location. Module lookups
/// always yield null.
/// </summary>
class LINQPadAssemResolver : IAssemblyResolver
{
	public MetadataFile Resolve (IAssemblyReference reference) => ResolveAsync (reference).GetResult ();
    
    public Task<MetadataFile> ResolveAsync (IAssemblyReference reference)
	{
		var assemRef = Util.AssemblyLoadContext.LoadFromAssemblyName (new System.Reflection.AssemblyName (reference.Name));

		// An assembly with no file location yields null instead of a PE file.
		if (string.IsNullOrEmpty (assemRef?.Location))
			return Task.FromResult ((MetadataFile) null);

		return Task.FromResult<MetadataFile> (new PEFile (assemRef.Location, PEStreamOptions.Default, MetadataReaderOptions.ApplyWindowsRuntimeProjections));
	}
	
	public MetadataFile ResolveModule (MetadataFile mainModule, string moduleName) => ResolveModuleAsync (mainModule, moduleName).GetResult ();
	
	public Task<MetadataFile> ResolveModuleAsync (MetadataFile mainModule, string moduleName)
	{
		return Task.FromResult ((MetadataFile) null);
	}
}
