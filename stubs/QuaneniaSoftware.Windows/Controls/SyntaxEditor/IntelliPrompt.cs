// Stands in for the quick-info part of the suite's IntelliPrompt (QuaneniaSoftware.Windows.Controls.SyntaxEditor
// .IntelliPrompt, APS.SyntaxEditor.Wpf): a quick-info session (a tip shown in a WPF Popup at a range of a view or at
// a placement target), the base of quick-info providers (a language service that makes a context for the point the
// pointer rests on and opens a session for it), the content providers that make a tip's content from plain text or
// from simple HTML (text with <br/>, <b>, <i>, <u> and <span> elements and character entities), and the result of
// hit-testing a view (a point of its text area gives the offset between the characters nearest to it). When the
// pointer rests on a view's text, the view asks its document's language's quick-info providers for a session, and
// closes theirs when the pointer leaves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using TextRange = QuaneniaSoftware.Text.TextRange;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Margins;

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor
{
	public enum HitTestResultType
	{
		None,
		TextArea,
		ViewMargin
	}

	/// <summary>What is at a point of an editor.</summary>
	public interface IHitTestResult
	{
		HitTestResultType Type { get; }
		SyntaxEditor SyntaxEditor { get; }
		IEditorView View { get; }
		int Offset { get; }
		TextPosition Position { get; }
		/// <summary>The margin at the point, when Type is ViewMargin.</summary>
		IEditorViewMargin ViewMargin { get; }
	}

	public partial interface IEditorView
	{
		/// <summary>What is at the point (in VisualElement's coordinates).</summary>
		IHitTestResult HitTest (Point point);
	}
}

namespace QuaneniaSoftware.Text
{
	public partial interface ISyntaxLanguage
	{
		/// <summary>The services registered under any type that are of type T.</summary>
		IEnumerable<T> GetServices<T> () where T : class;
	}
}

namespace QuaneniaSoftware.Text.Implementation
{
	public partial class SyntaxLanguage
	{
		public IEnumerable<T> GetServices<T> () where T : class
		{
			lock (_services) return _services.Values.OfType<T> ().Distinct ().ToArray ();
		}
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives
{
	using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;

	public partial class EditorView
	{
		DispatcherTimer _hoverTimer;
		Point _hoverPoint;

		static EditorView ()
		{
			EventManager.RegisterClassHandler (typeof (EditorView), Mouse.MouseMoveEvent, new MouseEventHandler ((s, e) => ((EditorView)s).OnPointerMove (e)), true);
			EventManager.RegisterClassHandler (typeof (EditorView), Mouse.MouseLeaveEvent, new MouseEventHandler ((s, e) => ((EditorView)s).OnPointerLeave ()), true);
		}

		IEnumerable<QuickInfoProviderBase> QuickInfoProviders => (SyntaxEditor?.Document?.Language?.GetServices<QuickInfoProviderBase> ()) ?? [];

		void OnPointerMove (MouseEventArgs e)
		{
			_hoverPoint = e.GetPosition (_textArea);
			_hoverTimer ??= new DispatcherTimer (TimeSpan.FromMilliseconds (400), DispatcherPriority.Input, (s, a) => OnPointerHover (), Dispatcher);
			_hoverTimer.Stop ();
			_hoverTimer.Start ();
		}

		void OnPointerHover ()
		{
			_hoverTimer.Stop ();
			int offset = _textArea.GetCharacterIndexFromPoint (_hoverPoint, false);
			if (offset < 0) return;
			var hit = new HitTestResult (HitTestResultType.TextArea, SyntaxEditor, this, offset, CurrentSnapshot.OffsetToPosition (offset), null);
			foreach (var provider in QuickInfoProviders)
				if (provider.OnPointerHover (hit)) return;
		}

		public IHitTestResult HitTest (Point point)
		{
			int offset = _textArea.GetCharacterIndexFromPoint (point, true);
			if (offset < 0) return new HitTestResult (HitTestResultType.None, SyntaxEditor, this, -1, default, null);
			// Past the middle of a character (not a line break), the point is after it.
			if (offset < _textArea.Text.Length && _textArea.Text[offset] is not ('\r' or '\n')
				&& point.X > (_textArea.GetRectFromCharacterIndex (offset).Left + _textArea.GetRectFromCharacterIndex (offset, true).Left) / 2)
				offset++;
			return new HitTestResult (HitTestResultType.TextArea, SyntaxEditor, this, offset, CurrentSnapshot.OffsetToPosition (offset), null);
		}

		void OnPointerLeave ()
		{
			_hoverTimer?.Stop ();
			foreach (var provider in QuickInfoProviders) provider.OnPointerLeave (this);
		}
	}

	sealed record HitTestResult (HitTestResultType Type, QuaneniaSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor SyntaxEditor, IEditorView View, int Offset,
		TextPosition Position, QuaneniaSoftware.Windows.Controls.SyntaxEditor.Margins.IEditorViewMargin ViewMargin) : IHitTestResult;
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt
{
	/// <summary>What a quick-info session was opened for.</summary>
	public interface IQuickInfoContext
	{
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation
{
	/// <summary>A tip over a view, shown in a Popup.</summary>
	public class QuickInfoSession
	{
		static readonly List<QuickInfoSession> _open = new ();
		Popup _popup;

		public object Content { get; set; }
		public object Context { get; set; }
		public IEditorView View { get; private set; }
		public bool IsOpen => _popup?.IsOpen == true;
		/// <summary>The rectangle (in the placement target's coordinates) the tip is placed against.</summary>
		public Rect PlacementRectangle { get; set; }

		public event EventHandler Closed;

		/// <summary>The sessions open on the view.</summary>
		public static QuickInfoSession[] GetOpenSessions (IEditorView view)
		{
			lock (_open) return _open.Where (s => s.View == view).ToArray ();
		}

		/// <summary>Opens the tip below the range's first character.</summary>
		public void Open (IEditorView view, TextRange range)
			=> Open (view, PlacementMode.Bottom, view.VisualElement, view.GetViewLine (range.StartOffset).GetCharacterBounds (range.StartOffset).Rect);

		public void Open (IEditorView view, PlacementMode placementMode, UIElement placementTarget, Rect placementRectangle)
		{
			View = view;
			PlacementRectangle = placementRectangle;
			_popup ??= new Popup { AllowsTransparency = true, StaysOpen = true };
			_popup.Child = new Border
			{
				Child = Content as UIElement ?? new TextBlock { Text = Content?.ToString (), TextWrapping = TextWrapping.Wrap, MaxWidth = 600 },
				Background = SystemColors.InfoBrush,
				BorderBrush = SystemColors.ActiveBorderBrush,
				BorderThickness = new Thickness (1),
				Padding = new Thickness (4, 2, 4, 2)
			};
			_popup.Placement = placementMode;
			_popup.PlacementTarget = placementTarget;
			_popup.PlacementRectangle = placementRectangle;
			_popup.IsOpen = true;
			lock (_open) if (!_open.Contains (this)) _open.Add (this);
		}

		/// <summary>Places the tip against PlacementRectangle again.</summary>
		public virtual void Reposition ()
		{
			if (_popup == null) return;
			_popup.PlacementRectangle = PlacementRectangle;
			// Moving the offset there and back makes the popup place itself again.
			_popup.HorizontalOffset += 1;
			_popup.HorizontalOffset -= 1;
		}

		public void Close (bool cancelled)
		{
			lock (_open) _open.Remove (this);
			if (_popup == null || !_popup.IsOpen) return;
			_popup.IsOpen = false;
			Closed?.Invoke (this, EventArgs.Empty);
		}
	}

	/// <summary>A language service that opens quick-info sessions for the points of a view.</summary>
	public abstract class QuickInfoProviderBase
	{
		protected QuickInfoProviderBase (string key) => Key = key;

		public string Key { get; }

		/// <summary>The types of context this provider makes (the sessions it closes).</summary>
		protected virtual IEnumerable<Type> ContextTypes => Array.Empty<Type> ();

		/// <summary>The context for a point of the editor, or null when there is nothing to show there.</summary>
		public virtual object GetContext (IHitTestResult hitTestResult)
			=> hitTestResult.Type == HitTestResultType.TextArea ? GetContext (hitTestResult.View, hitTestResult.Offset) : null;

		public abstract object GetContext (IEditorView view, int offset);

		/// <summary>Opens a session for the context; false when none was opened.</summary>
		protected abstract bool RequestSession (IEditorView view, object context);

		/// <summary>Closes the view's open sessions of this provider's context types (or with the context given).</summary>
		protected virtual void CloseSession (IEditorView view, object existingContext)
		{
			foreach (var session in QuickInfoSession.GetOpenSessions (view))
				if (Equals (session.Context, existingContext) || session.Context != null && ContextTypes.Contains (session.Context.GetType ()))
					session.Close (true);
		}

		/// <summary>What the editor calls when the pointer rests at a point: the session for it, or none.</summary>
		public bool OnPointerHover (IHitTestResult hitTestResult)
		{
			var context = GetContext (hitTestResult);
			if (context == null) return false;
			return RequestSession (hitTestResult.View, context);
		}

		/// <summary>What the editor calls when the pointer left the view.</summary>
		public void OnPointerLeave (IEditorView view) => CloseSession (view, null);
	}

	/// <summary>A tip's content: the text, wrapped.</summary>
	public class PlainTextContentProvider (string text)
	{
		public object GetContent () => new TextBlock { Text = text ?? "", TextWrapping = TextWrapping.Wrap, MaxWidth = 600 };
	}

	/// <summary>A tip's content from simple HTML: text, &lt;br/&gt;, &lt;b&gt;, &lt;i&gt;, &lt;u&gt; and &lt;span&gt; (other elements show their text).</summary>
	public class HtmlContentProvider
	{
		static readonly Regex _tokens = new (@"<(/?)(\w+)[^>]*?(/?)>|[^<]+|<", RegexOptions.Compiled);
		readonly Func<string> _html;

		public HtmlContentProvider (string html) : this (() => html) { }

		protected HtmlContentProvider (Func<string> html) => _html = html;

		/// <summary>The text as HTML text (special characters as entities, line breaks as &lt;br/&gt;).</summary>
		public static string Escape (string text) => WebUtility.HtmlEncode (text ?? "").Replace ("\r\n", "\n").Replace ("\n", "<br/>");

		public virtual object GetContent ()
		{
			var block = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 600 };
			var open = new Stack<Span> ();
			void Add (Inline inline) => (open.Count > 0 ? open.Peek ().Inlines : block.Inlines).Add (inline);

			foreach (Match m in _tokens.Matches (_html () ?? ""))
			{
				if (!m.Groups[2].Success)
				{
					Add (new Run (WebUtility.HtmlDecode (m.Value)));
					continue;
				}
				string name = m.Groups[2].Value.ToLowerInvariant ();
				if (name == "br") Add (new LineBreak ());
				else if (m.Groups[1].Value == "/") { if (open.Count > 0) open.Pop (); }
				else if (m.Groups[3].Value != "/")
				{
					Span span = name switch { "b" or "strong" => new Bold (), "i" or "em" => new Italic (), "u" => new Underline (), _ => new Span () };
					Add (span);
					open.Push (span);
				}
			}
			return block;
		}
	}
}
