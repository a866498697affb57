using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using QuaneniaSoftware.SyntaxEditor;
using QuaneniaSoftware.WinUICore;
using Xunit;

namespace QuaneniaSoftware.SyntaxEditor.Tests {

	/// <summary>
	/// The editor's renderer: scroll bar arrow states and identity.
	/// </summary>
	public class RendererTests {

		private class TestScrollBar : QuaneniaSoftware.WinUICore.ScrollBar {
			public void Press(int x, int y) { this.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
			public void Hover(int x, int y) { this.OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, y, 0)); }
		}

		// The top arrow of a 20 x 100 scroll bar as the renderer draws it, and as a plain scroll button in the given state over the barrel
		private static bool DrawsUpArrowAs(TestScrollBar scrollBar, ButtonState state) {
			int height = SystemInformation.VerticalScrollBarArrowHeight;
			using (Bitmap actual = new Bitmap(20, 100))
			using (Bitmap expected = new Bitmap(20, 100)) {
				using (Graphics g = Graphics.FromImage(actual))
					scrollBar.Render(new PaintEventArgs(g, new Rectangle(0, 0, 20, 100)));
				using (Graphics g = Graphics.FromImage(expected)) {
					// A pushed button leaves its last row and column to the barrel behind it
					scrollBar.Renderer.DrawScrollBarBackground(new PaintEventArgs(g, new Rectangle(0, 0, 20, 100)), new Rectangle(0, 0, 20, 100), scrollBar);
					ControlPaint.DrawScrollButton(g, new Rectangle(0, 0, 20, height), ScrollButton.Up, state);
				}
				for (int x = 0; x < 20; x++)
					for (int y = 0; y < height; y++)
						if (actual.GetPixel(x, y) != expected.GetPixel(x, y))
							return false;
				return true;
			}
		}

		[Fact]
		public void ScrollBarArrowIsDrawnPushedWhenPressedAndNormalWhenHovered() {
			using (TestScrollBar scrollBar = new TestScrollBar()) {
				scrollBar.Bounds = new Rectangle(0, 0, 20, 100);
				scrollBar.SetData(0, 100, 1, 10, true);
				// Without visual styles (as here) the renderer draws the classic arrows of its base
				scrollBar.Renderer = new VisualStudio2005SyntaxEditorRenderer();
				Assert.True(DrawsUpArrowAs(scrollBar, ButtonState.Normal));

				scrollBar.Hover(10, 10);
				Assert.True(DrawsUpArrowAs(scrollBar, ButtonState.Normal));

				scrollBar.Press(10, 10);
				Assert.True(DrawsUpArrowAs(scrollBar, ButtonState.Pushed));
			}
		}

		[Fact]
		public void RendererEqualsItselfAndIsFoundInACollection() {
			SyntaxEditorRenderer renderer = new VisualStudio2005SyntaxEditorRenderer();
			ArrayList renderers = new ArrayList();
			renderers.Add(renderer);

			Assert.True(renderer.Equals(renderer));
			Assert.False(renderer.Equals(new VisualStudio2005SyntaxEditorRenderer()));
			Assert.True(renderers.Contains(renderer));
		}

	}

}
