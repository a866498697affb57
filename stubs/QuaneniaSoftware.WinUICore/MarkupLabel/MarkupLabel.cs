// Stands in for the vendor library's QuaneniaSoftware.MarkupLabel control (written from its callers in the syntax-editor control).
// It shows a small XML markup: <b>, <i>, <u>, <br/>, <a href="...">, <img src="..."/>, <span style="color: ...">, <font color="...">.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace QuaneniaSoftware.MarkupLabel {

	/// <summary>
	/// An element of the markup (a link or an image).
	/// </summary>
	public class MarkupLabelElement {

		private string name;
		private string src;
		private string href;

		internal MarkupLabelElement(string name, string src, string href) {
			this.name = name;
			this.src = src;
			this.href = href;
		}

		public string Name {
			get { return this.name; }
		}

		public string Src {
			get { return this.src; }
		}

		public string HRef {
			get { return this.href; }
		}

	}

	public class MarkupLabelDownloadImageEventArgs : EventArgs {

		private MarkupLabelElement element;

		public MarkupLabelDownloadImageEventArgs(MarkupLabelElement element) {
			this.element = element;
		}

		public MarkupLabelElement Element {
			get { return this.element; }
		}

		public Image Image { get; set; }

	}

	public class MarkupLabelLinkClickEventArgs : EventArgs {

		private MarkupLabelElement element;

		public MarkupLabelLinkClickEventArgs(MarkupLabelElement element) {
			this.element = element;
		}

		public MarkupLabelElement Element {
			get { return this.element; }
		}

	}

	/// <summary>
	/// A label that lays out and paints markup text, wrapping at <see cref="MaxWidth"/>.
	/// </summary>
	public class MarkupLabel : Control {

		private class Run {
			public string Text;
			public Image Image;
			public Font Font;
			public Color Color;
			public MarkupLabelElement Link;
			public bool LineBreak;
			public Rectangle Bounds;
		}

		private int maxWidth;
		private List<Run> runs = new List<Run>();
		private List<Run> laidOutRuns = new List<Run>();
		private Size layoutSize;

		public event MarkupLabelDownloadImageEventHandler DownloadImage;
		public event MarkupLabelLinkClickEventHandler LinkClick;

		public MarkupLabel() {
			this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
		}

		/// <summary>
		/// Gets or sets the greatest width of a line; 0 means no wrapping.
		/// </summary>
		public int MaxWidth {
			get { return this.maxWidth; }
			set { this.maxWidth = value; }
		}

		/// <summary>
		/// Gets or sets the markup; invalid markup throws an <see cref="XmlException"/>.
		/// </summary>
		public override string Text {
			get { return base.Text; }
			set {
				List<Run> parsed = this.Parse(value ?? String.Empty);
				base.Text = value;
				this.runs = parsed;
				this.Invalidate();
			}
		}

		protected override void OnFontChanged(EventArgs e) {
			base.OnFontChanged(e);
			this.runs = this.Parse(base.Text ?? String.Empty);
		}

		private List<Run> Parse(string markup) {
			List<Run> result = new List<Run>();
			XmlDocument document = new XmlDocument();
			document.LoadXml("<root>" + markup + "</root>");
			this.ParseNode(document.DocumentElement, this.Font, this.ForeColor, null, result);
			return result;
		}

		private void ParseNode(XmlNode node, Font font, Color color, MarkupLabelElement link, List<Run> result) {
			foreach (XmlNode child in node.ChildNodes) {
				if ((child.NodeType == XmlNodeType.Text) || (child.NodeType == XmlNodeType.CDATA) || (child.NodeType == XmlNodeType.Whitespace) || (child.NodeType == XmlNodeType.SignificantWhitespace)) {
					result.Add(new Run() { Text = child.Value, Font = font, Color = color, Link = link });
					continue;
				}
				if (child.NodeType != XmlNodeType.Element)
					continue;
				XmlElement element = (XmlElement)child;
				Font childFont = font;
				Color childColor = color;
				MarkupLabelElement childLink = link;
				switch (element.Name.ToLowerInvariant()) {
					case "b":
						childFont = new Font(font, font.Style | FontStyle.Bold);
						break;
					case "i":
						childFont = new Font(font, font.Style | FontStyle.Italic);
						break;
					case "u":
						childFont = new Font(font, font.Style | FontStyle.Underline);
						break;
					case "br":
						result.Add(new Run() { LineBreak = true, Font = font });
						continue;
					case "img":
						MarkupLabelElement imageElement = new MarkupLabelElement("img", element.GetAttribute("src"), null);
						MarkupLabelDownloadImageEventArgs args = new MarkupLabelDownloadImageEventArgs(imageElement);
						if (this.DownloadImage != null)
							this.DownloadImage(this, args);
						if (args.Image != null)
							result.Add(new Run() { Image = args.Image, Font = font, Link = link });
						continue;
					case "a":
						childLink = new MarkupLabelElement("a", null, element.GetAttribute("href"));
						childFont = new Font(font, font.Style | FontStyle.Underline);
						childColor = SystemColors.HotTrack;
						break;
					case "font":
					case "span":
						string colorText = element.GetAttribute("color");
						string style = element.GetAttribute("style");
						foreach (string part in style.Split(';')) {
							string[] pair = part.Split(':');
							if ((pair.Length == 2) && (pair[0].Trim().ToLowerInvariant() == "color"))
								colorText = pair[1].Trim();
						}
						if (colorText.Length > 0) {
							try {
								childColor = ColorTranslator.FromHtml(colorText);
							}
							catch (Exception) {}
						}
						break;
				}
				this.ParseNode(element, childFont, childColor, childLink, result);
			}
		}

		private Size Layout(Graphics g) {
			int limit = (this.maxWidth > 0 ? this.maxWidth : int.MaxValue);
			int x = 0, y = 0, lineHeight = this.Font.Height, width = 0;
			List<Run> laidOut = new List<Run>();
			foreach (Run run in this.runs) {
				if (run.LineBreak) {
					x = 0;
					y += lineHeight;
					lineHeight = run.Font.Height;
					continue;
				}
				if (run.Image != null) {
					if ((x > 0) && (x + run.Image.Width > limit)) {
						x = 0;
						y += lineHeight;
					}
					run.Bounds = new Rectangle(x, y, run.Image.Width, run.Image.Height);
					x += run.Image.Width + 2;
					lineHeight = Math.Max(lineHeight, run.Image.Height);
					width = Math.Max(width, x);
					laidOut.Add(run);
					continue;
				}
				TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
				Size proposed = new Size(int.MaxValue, int.MaxValue);
				int spaceWidth = TextRenderer.MeasureText(g, "x x", run.Font, proposed, flags).Width - TextRenderer.MeasureText(g, "xx", run.Font, proposed, flags).Width;
				foreach (string word in SplitWords(run.Text)) {
					// Trailing spaces are not measured by TextRenderer, so they are added one space width each
					string trimmed = word.TrimEnd(' ');
					Size size = (trimmed.Length > 0 ? TextRenderer.MeasureText(g, trimmed, run.Font, proposed, flags) : new Size(0, run.Font.Height));
					size.Width += spaceWidth * (word.Length - trimmed.Length);
					if ((x > 0) && (x + size.Width > limit) && (word.Trim().Length > 0)) {
						x = 0;
						y += lineHeight;
						lineHeight = run.Font.Height;
						if (word.Trim().Length == 0)
							continue;
					}
					laidOut.Add(new Run() { Text = word, Font = run.Font, Color = run.Color, Link = run.Link, Bounds = new Rectangle(x, y, size.Width, size.Height) });
					x += size.Width;
					lineHeight = Math.Max(lineHeight, size.Height);
					width = Math.Max(width, x);
				}
			}
			this.laidOutRuns = laidOut;
			return new Size(width, y + lineHeight);
		}

		private static IEnumerable<string> SplitWords(string text) {
			int start = 0;
			for (int index = 0; index < text.Length; index++) {
				if (text[index] == ' ') {
					yield return text.Substring(start, index + 1 - start);
					start = index + 1;
				}
			}
			if (start < text.Length)
				yield return text.Substring(start);
		}

		/// <summary>
		/// Lays out the markup and returns the size it needs.
		/// </summary>
		public Size GetPreferredSize() {
			using (Graphics g = this.CreateGraphics())
				this.layoutSize = this.Layout(g);
			return this.layoutSize;
		}

		protected override void OnPaint(PaintEventArgs e) {
			using (SolidBrush back = new SolidBrush(this.BackColor))
				e.Graphics.FillRectangle(back, this.ClientRectangle);
			foreach (Run run in this.laidOutRuns) {
				if (run.Image != null)
					e.Graphics.DrawImage(run.Image, run.Bounds.Location);
				else if (!String.IsNullOrEmpty(run.Text))
					TextRenderer.DrawText(e.Graphics, run.Text, run.Font, run.Bounds.Location, run.Color, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			base.OnMouseUp(e);
			foreach (Run run in this.laidOutRuns) {
				if ((run.Link != null) && run.Bounds.Contains(e.Location)) {
					if (this.LinkClick != null)
						this.LinkClick(this, new MarkupLabelLinkClickEventArgs(run.Link));
					return;
				}
			}
		}

	}

}
