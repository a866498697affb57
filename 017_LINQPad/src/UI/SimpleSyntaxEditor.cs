/*
 * A read-only code viewer that hosts a SyntaxEditor filling the control. The constructor sets the
 * font, language and theme-matched renderer, then assigns the text. Font and Text changes on the
 * control are forwarded into the editor, so the editor always mirrors them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;
using QuaneniaSoftware.SyntaxEditor;
using LINQPad.UI.Lexers;
using Document = QuaneniaSoftware.SyntaxEditor.Document;
using OutliningMode = QuaneniaSoftware.SyntaxEditor.OutliningMode;

namespace LINQPad.UI {
	/// <summary>
	/// Read-only syntax-coloured text viewer built on the Quanenia SyntaxEditor.
	/// </summary>
	class SimpleSyntaxEditor : UserControl {
		/// <summary>
		/// The hosted editor displays both scroll bars and includes HTML when copying or dragging
		/// text.
		/// </summary>
		internal readonly QuaneniaSoftware.SyntaxEditor.SyntaxEditor Editor = new QuaneniaSoftware.SyntaxEditor.SyntaxEditor { Dock = DockStyle.Fill, IndicatorMarginVisible = false, ScrollBarType = ScrollBarType.Both, CutCopyDragWithHtml = true };

		public SimpleSyntaxEditor (SyntaxColoredText syntaxText)
		{
			Controls.Add (Editor);

			try
			{
				Font = new Font ("Consolas", 10);
				// If Consolas is not installed, the font resolves to another family, so Courier
				// New is used instead.
				if (Font.Name != "Consolas") Font = new Font ("Courier New", 10);
			}
			catch {}

			var langName = syntaxText.Language.ToString();
				
			if (langName == "VB") langName += "DotNet";
			// The language is assigned even for value 0; outlining, bracket highlighting and the
			// selection margin apply only to non-zero languages.
			Editor.Document.Language = DynamicLanguageLoader.GetDynamicLanguage (langName, Themer.Window.GetBrightness());

			if (syntaxText.Language != 0)
			{
				Editor.Document.Outlining.Mode      = OutliningMode.Automatic;
				Editor.BracketHighlightingVisible   = true;
				Editor.SelectionMarginWidth         = DefaultFont.Height;
			}
				
			Editor.Document.ReadOnly = true;

			var isDark = Themer.IsDark;
			// Backgrounds follow the current theme's window colour, and the outlining indicator is
			// black or white to match.
			var r = new VisualStudio2005SyntaxEditorRenderer {
				Border                       = new SimpleBorder { Style = SimpleBorderStyle.None },
				SelectionMarginBackgroundFill= new SolidColorBackgroundFill (Themer.Window),
				TextAreaBackgroundFill       = new SolidColorBackgroundFill (Themer.Window),
				OutliningIndicatorBackColor  = isDark ? Color.Black : Color.White,
			};

			Editor.Renderer = r;
			// Assigning Text reaches the editor through OnTextChanged below.
			Text = syntaxText.Text;
		}

		protected override void OnFontChanged (EventArgs e)
		{
			if (Editor != null) Editor.Font = Font;
			base.OnFontChanged (e);
		}

		protected override void OnTextChanged (EventArgs e)
		{
			if (Editor != null) Editor.Document.Text = Text;
			base.OnTextChanged (e);
		}
	}
}
