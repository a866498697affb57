using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.Syntax;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.CSharp.OutputVisitor;
using ICSharpCode.Decompiler.DebugInfo;
using ICSharpCode.Decompiler.IL;
using Hyperlinq;

namespace LINQPad.Reflection
{
    public class CSharpILDecompiler : IDisposable
	{
		private PEFile _peFile;
		private CSharpDecompiler  _decompiler;
		private IDebugInfoProvider _debugInfoProvider;

		/// <summary>
		/// Built once and shared by every instance; see CreateFormattingOptions.
		/// </summary>
		static readonly CSharpFormattingOptions FormattingOptions = CreateFormattingOptions();
		
		static readonly DecompilerSettings DecompilerSettings = new DecompilerSettings(LanguageVersion.CSharp1)
		{
			ArrayInitializers = true,
			AutomaticEvents = false,
			DecimalConstants = false,
			FixedBuffers = false,
			UsingStatement = false,
			SwitchStatementOnString = false,
			LockStatement = false,
			ForStatement = false,
			ForEachStatement = false, 
			SparseIntegerSwitch = false, 
			DoWhileStatement = false, 
			StringConcat = false, 
			UseRefLocalsForAccurateOrderOfEvaluation = true, 
			InitAccessors = true, 
			FunctionPointers = false, 
			NativeIntegers = false,
		};
		
		public void Dispose()
		{
			_peFile?.Dispose();
		}
		
		public CSharpILDecompiler(string assemblyFile, MetadataReader pdbReader)
		{
			_peFile = new PEFile(assemblyFile,
				PEStreamOptions.Default,
				MetadataReaderOptions.Default);
				
			_debugInfoProvider = new PortablePdbDebugInfoProvider(pdbReader, assemblyFile);
				
			_decompiler = new CSharpDecompiler(_peFile, new LINQPadAssemResolver(), DecompilerSettings) { DebugInfoProvider = _debugInfoProvider };
		}
		
		public void Decompile(TextWriter codeWriter, int methodMetadataToken)
		{
			// The token must name a MethodDefinition row; a token of any other table makes this
			// explicit handle cast throw.
			MethodDefinitionHandle definitionHandle = (MethodDefinitionHandle)MetadataTokens.Handle(methodMetadataToken);

			var syntaxTree = _decompiler.Decompile(definitionHandle);
			// The body is expected as the last child of the tree's last child; when that node is
			// not a block, for example a method without a body, nothing is written.
			var lastAstNode = syntaxTree.Children.LastOrDefault()?.Children.LastOrDefault() as BlockStatement;
			if (lastAstNode == null) return;
			
			var visitor = new CSharpOutputVisitor(new HtmlTokenWriter(codeWriter, methodMetadataToken), FormattingOptions);
			// Only the statements inside the body are written, so the signature and the enclosing
			// braces never appear in the output.
			foreach (var statement in lastAstNode.Statements)
				statement.AcceptVisitor(visitor);
		}

		private static CSharpFormattingOptions CreateFormattingOptions()
		{
			CSharpFormattingOptions formattingOptions = FormattingOptionsFactory.CreateAllman();
			// Allman brace placement, plus a space before the parentheses of calls and
			// declarations, as in "Foo (x)".
			formattingOptions.SpaceBeforeMethodCallParentheses = formattingOptions.SpaceBeforeMethodDeclarationParentheses = true;
			return formattingOptions;
		}
	}

	class HtmlTokenWriter : TextWriterTokenWriter
	{
		readonly TextWriter _writer;
		/// <summary>
		/// Set after a line break so the next token writes the indentation first.
		/// </summary>
		bool needsIndent = false;
		/// <summary>
		/// While true, the next token writes the margin; starts true so the first line gets one.
		/// </summary>
		bool isAtStartOfLine = true;
		int _methodMetadataToken;
		
		/// <summary>
		/// A lone "\r\n" becomes a break tag; empty text stays empty and everything else goes
		/// through HtmlEncoder.EncodeWithWhitespace.
		/// </summary>
		string Escape(string s) => s == ""
			? ""
			: s == "\r\n"
				? "<br />"
				: HtmlEncoder.EncodeWithWhitespace(s);
		
		void WriteEscaped(string s, string cssClass = null)
		{
			if (cssClass != null)
				_writer.Write("<span class='" + cssClass + "'>");
				
			_writer.Write(Escape(s));
		
			if (cssClass != null)
				_writer.Write("</span>");
			
		}
		
		/// <summary>
		/// Writes both "&lt;br /&gt;" and the writer's own newline, so the HTML breaks lines and
		/// its source text does too.
		/// </summary>
		void WriteLineEscaped(string s)
		{
			_writer.Write(Escape(s));
			_writer.WriteLine("<br />");
		}

		public HtmlTokenWriter(TextWriter writer, int methodMetadataToken) : base(writer)
		{
			_writer = writer;
			_methodMetadataToken = methodMetadataToken;
		}

		public override void StartNode(AstNode node)
		{
			var wasAtStartOfLine = isAtStartOfLine;
		
			// Indentation goes before the opening span and the margin inside it, so a node that
			// starts a line carries the margin within its element.
			WriteIndentation(withoutMargin: true);

			var firstInstruction = node.Annotations.OfType<ILInstruction>().FirstOrDefault();

			_writer.Write("<span");
			// A node is tagged only when its first IL instruction has a non-negative offset and no
			// child instruction begins at that same offset; for example, a call at offset 5 whose
			// first argument is also loaded at offset 5 leaves the outer node unmarked.
			if (firstInstruction != null && firstInstruction.StartILOffset >= 0 && !firstInstruction.Children.Any(c => c.StartILOffset == firstInstruction.StartILOffset))
				_writer.Write($" class='ilElement' data-kind='csharp' data-metatoken='{_methodMetadataToken}' data-il='{firstInstruction.StartILOffset}'>");
			else
				_writer.Write(">");
			
			if(wasAtStartOfLine)
				WriteMargin();
		}

		public override void EndNode(AstNode node)
		{
			// Every StartNode writes exactly one opening span, so this keeps them balanced.
			_writer.Write("</span>");
		}

		public override void Space()
		{
			WriteIndentation();
			_writer.Write(" ");
		}

		public override void WriteComment(CommentType commentType, string content)
		{
			WriteIndentation();
			_writer.Write("<span class='comment'> ");

			// Single-line and documentation comments end the line themselves and so set both flags
			// as NewLine does; the block forms stay inline.
			switch (commentType) {
				case CommentType.SingleLine:
					WriteEscaped("//");
					WriteLineEscaped(content);
					needsIndent = true;
					isAtStartOfLine = true;
					break;
				case CommentType.MultiLine:
					WriteEscaped("/*");
					WriteEscaped(content);
					WriteEscaped("*/");
					isAtStartOfLine = false;
					break;
				case CommentType.Documentation:
					WriteEscaped("///");
					WriteLineEscaped(content);
					needsIndent = true;
					isAtStartOfLine = true;
					break;
				case CommentType.MultiLineDocumentation:
					WriteEscaped("/**");
					WriteEscaped(content);
					WriteEscaped("*/");
					isAtStartOfLine = false;
					break;
				default:
					WriteEscaped(content);
					break;
			}
			
			_writer.Write("</span>");
		}

		public override void WriteIdentifier(Identifier identifier)
		{
			WriteIndentation();

			// A name that is a keyword is prefixed, e.g. a local named class is written as
			// "@class".
			if (identifier.IsVerbatim || CSharpOutputVisitor.IsKeyword(identifier.Name, identifier))
				WriteEscaped("@");

			string name = TextWriterTokenWriter.EscapeIdentifier(identifier.Name);
			WriteEscaped(name);

			isAtStartOfLine = false;
		}

		public override void WriteInterpolatedText(string text)
		{
			WriteEscaped(ConvertString(text));
		}

		public override void WriteKeyword(Role role, string keyword)
		{
			WriteIndentation();
			WriteEscaped(keyword, "keyword");
			isAtStartOfLine = false;
		}
		
		public override void WritePreProcessorDirective(PreProcessorDirectiveType type, string argument)
		{
			// Directives always start on a fresh line and end with one.
			if (!isAtStartOfLine)
			{
				NewLine();
			}
			WriteIndentation();

			WriteEscaped("#");

			// Region and endregion are spelled out; other kinds use the lower-cased enum name.
			string directive = type switch {
				PreProcessorDirectiveType.Region => "region",
				PreProcessorDirectiveType.Endregion => "endregion",

				_ => type.ToString().ToLowerInvariant()
			};
			
			WriteEscaped(directive);

			if (!string.IsNullOrEmpty(argument)) {
				Space();
				WriteEscaped(argument);
			}
			NewLine();
		}

		public override void WritePrimitiveType(string type)
		{
			WriteEscaped(type);

			// "new" here is the constructor constraint, so it is completed as "new()".
			if (type == "new")
				WriteEscaped("()");
		}

		private void WriteNumber(object number) => WriteEscaped(number.ToString(), "number");

		/// <summary>
		/// Null and booleans are written as keyword spans, strings and chars as quoted "string"
		/// spans after escaping; numbers follow below.
		/// </summary>
		public override void WritePrimitiveValue(object value, LiteralFormat format = LiteralFormat.None)
		{
			if (value == null)
			{
				WriteEscaped("null", "keyword");
				return;
			}
			if (value is bool)
			{
				if ((bool)value)
					WriteEscaped("true", "keyword");
				else
					WriteEscaped("false", "keyword");
				return;
			}
			if (value is string)
			{
				WriteEscaped("\"" + ConvertString(value.ToString()) + "\"", "string");
				return;
			}
			if (value is char) {
				WriteEscaped("'" + ConvertCharLiteral((char)value) + "'", "string");
				return;
			}
			if (value is decimal) {
				decimal m = (decimal)value;
				// Invariant culture plus suffix, e.g. 1.5 becomes "1.5m".
				WriteNumber(m.ToString(NumberFormatInfo.InvariantInfo) + "m");
				return;
			}
			if (value is float) {
				float f = (float)value;
				if (float.IsInfinity(f) || float.IsNaN(f)) {
					// Strictly speaking, these aren't PrimitiveExpressions;
					// but we still support writing these to make life easier for code generators.
					WriteEscaped("float", "keyword");
					WriteToken(Roles.Dot, ".");
					if (float.IsPositiveInfinity(f))
						WriteEscaped("PositiveInfinity");
					else if (float.IsNegativeInfinity(f))
						WriteEscaped("NegativeInfinity");
					else
						WriteEscaped("NaN");
					return;
				}
				// "R" gives a round-trippable form; for negative zero the check below turns "0f"
				// into "-0f" unless a minus is already present.
				string number = f.ToString("R", NumberFormatInfo.InvariantInfo) + "f";
				// Negative zero is a special case.
				// Unary minus is applied on the positive number seems easiest way to get the negative zero.
				if (f == 0.0f && 1 / f == Single.NegativeInfinity && number[0] != '-')
					number = "-" + number;
				WriteNumber(number);
			} else if (value is double) {
				double f = (double)value;
				if (double.IsInfinity(f) || double.IsNaN(f)) {
					// Strictly speaking, these aren't PrimitiveExpressions;
					// but we still support writing these to make life easier for code generators.
					WriteEscaped("double", "keyword");
					WriteToken(Roles.Dot, ".");
					if (double.IsPositiveInfinity(f))
						WriteEscaped("PositiveInfinity");
					else if (double.IsNegativeInfinity(f))
						WriteEscaped("NegativeInfinity");
					else
						WriteEscaped("NaN");
					return;
				}
				string number = f.ToString("R", NumberFormatInfo.InvariantInfo);
				// Negative zero is a special case.
				// Unary minus is applied on the positive number seems easiest way to get the negative zero.
				if (f == 0.0 && 1 / f == Double.NegativeInfinity && number[0] != '-')
					number = "-" + number;
				// Keeps the literal a double, e.g. 3.0 formats as "3" and becomes "3.0", while
				// "1E+20" is left as is.
				if (number.IndexOf('.') < 0 && number.IndexOf('E') < 0)
					number += ".0";
				WriteNumber(number);
			} else if (value is IFormattable) {
				StringBuilder b = new StringBuilder();
				// Hex form, e.g. 255 becomes "0xFF"; suffixes follow, so a ulong 5 becomes "5uL"
				// and a long 5 becomes "5L".
				if (format == LiteralFormat.HexadecimalNumber)
				{
					b.Append("0x");
					b.Append(((IFormattable)value).ToString("X", NumberFormatInfo.InvariantInfo));
				}
				else
				{
					b.Append(((IFormattable)value).ToString(null, NumberFormatInfo.InvariantInfo));
				}

				if (value is uint || value is ulong)
				{
					b.Append("u");
				}

				if (value is long || value is ulong)
				{
					b.Append("L");
				}

				// Only values that TypeUtil.IsNumeric recognises get the number style.
				WriteEscaped(b.ToString(), TypeUtil.IsNumeric(value.GetType()) ? "number" : null);
				return;
			}
			else
			{
				// Any other value is written unstyled through ToString.
				WriteEscaped(value.ToString());
				return;
			}
		}

		/// <summary>
		/// Punctuation and operators are written unstyled.
		/// </summary>
		public override void WriteToken(Role role, string token)
		{
			WriteIndentation();
			WriteEscaped(token);
			isAtStartOfLine = false;
		}

		/// <summary>
		/// Setting both flags makes the next token write the margin and then the indentation.
		/// </summary>
		public override void NewLine()
		{
			WriteLineEscaped("");
			needsIndent = true;
			isAtStartOfLine = true;
		}

		public override void Indent()
		{
			// The change takes effect on the next line only, since indentation is written only
			// while needsIndent is set.
			Indentation++;
		}

		public override void Unindent()
		{
			Indentation--;
		}

		protected void WriteIndentation() => WriteIndentation(false);
		
		/// <summary>
		/// Writes the margin unless suppressed, then five non-breaking spaces per level when
		/// needsIndent is set, e.g. two levels give ten.
		/// </summary>
		void WriteIndentation(bool withoutMargin)
		{
			if (!withoutMargin)
				WriteMargin();
		
			if (needsIndent) {
				needsIndent = false;
				
				for (int i = 0; i < Indentation; i++)
					_writer.Write("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
			}
		}
		
		/// <summary>
		/// At most one margin per line, because it clears isAtStartOfLine.
		/// </summary>
		void WriteMargin()
		{
			if (!isAtStartOfLine)
				return;
			
			_writer.Write("&nbsp;&nbsp;&nbsp;");
			isAtStartOfLine = false;
		}
	}



	class LINQPadAssemResolver : IAssemblyResolver
	{
		/// <summary>
		/// The synchronous forms wait on the async ones, which here always return already-completed
		/// tasks.
		/// </summary>
		public PEFile Resolve(IAssemblyReference reference) => ResolveAsync(reference).GetResult();

		public Task<PEFile> ResolveAsync(IAssemblyReference reference)
		{
			// The reference is loaded by full name and its file then reopened from disk; an
			// assembly with no file location is reported as unresolved by returning null.
			var asm = Util.AssemblyLoadContext.LoadFromAssemblyName(new AssemblyName(reference.FullName));

			if (string.IsNullOrEmpty(asm?.Location))
				return Task.FromResult<PEFile>(null);
				
			return Task.FromResult(new PEFile(asm.Location, PEStreamOptions.Default, MetadataReaderOptions.Default));
		}

		public PEFile ResolveModule(PEFile mainModule, string moduleName) => ResolveModuleAsync(mainModule, moduleName).GetResult();

		/// <summary>
		/// Modules are never resolved.
		/// </summary>
		public Task<PEFile> ResolveModuleAsync(PEFile mainModule, string moduleName)
		{	
			return Task.FromResult<PEFile>(null);
		}
	}
}
