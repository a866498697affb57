/*
 * Extension helpers for WinForms controls. They skip redundant Enabled and Visible assignments,
 * and they run delegates on a control's UI thread while tolerating disposal. They also read and
 * set a WebBrowser's scroll offset through late-bound calls on the DOM, and clamp a
 * SplitContainer's splitter before assigning it.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using System;

namespace LINQPad.UI
{
	static class WinFormsExtensions
    {
		public static void RemoveAt(this TabControl.TabPageCollection tabPages, int index) => 
			throw new Exception("The instance method is broken - do not use it");
			
		/// <summary>
		/// The mouse position is converted to the parent's client coordinates because Bounds is
		/// expressed in that space.
		/// </summary>
		public static bool IsUnderMouse(this Control c) =>
			c.Parent != null && c.Bounds.Contains(c.Parent.PointToClient(Control.MousePosition));

       public static void SetEnabled(this Control c, bool value)
		{
            if (c.Enabled == value) return;

            c.Enabled = value;
        }

        /// <summary>
        /// Returns early only when the parent exists and is visible and Visible already matches;
        /// otherwise it always assigns.
        /// </summary>
        public static void SetVisible(this Control c, bool value)
        {
            if (c.Parent != null && c.Parent.Visible && c.Visible == value) return;

            c.Visible = value;
        }

        /// <summary>
        /// Returns a completed task when nothing is queued, that is when the delegate is null, the
        /// control is disposed, or the delegate ran inline on the current thread.
        /// </summary>
        public static IAsyncResult BeginInvokeEx(this Control c, Action a)
        {
            if (a == null) return Task.CompletedTask;

            if (c.IsDisposed) return Task.CompletedTask;

            if (c.InvokeRequired)
				return c.BeginInvoke(new Action(() => {
					// The control may be disposed or lose its handle before the queued callback
					// runs, so the checks are repeated and the action is skipped silently.
					if (!c.IsDisposed && c.IsHandleCreated) a();
				}));
            
            a();
            return Task.CompletedTask;
        }

        /// <summary>
        /// On the UI thread the function runs inline, and its exceptions reach the caller directly.
        /// Marshalled calls report exceptions through the task. A disposed control yields
        /// default(TResult).
        /// </summary>
        public static Task<TResult> BeginInvokeEx<TResult>(this Control c, Func<TResult> func)
        {
            if (c.IsDisposed) return Task.FromResult(default(TResult));

            if (c.InvokeRequired)
            {
                var tcs = new TaskCompletionSource<TResult>();

                c.BeginInvoke(new Action(() =>
                {
                    if (c.IsDisposed || !c.IsHandleCreated)
                        tcs.SetResult(default);
                    else
                    {
                        try
                        {
                            tcs.SetResult(func());
                        }
                        catch (Exception ex)
                        {
                            tcs.SetException(ex);
                        }
                    }
                }));

                return tcs.Task;
            }

            return Task.FromResult(func());
        }

        public static void Invoke(this Control c, Action a)
        {
            if (c.InvokeRequired)
                c.Invoke(a);
            else
                a();
        }

        /// <summary>
        /// Off the UI thread the function runs through Control.Invoke; on the UI thread it
        /// runs directly.
        /// </summary>
        public static TResult Invoke<TResult>(this Control c, Func<TResult> func)
        {
            if (c.InvokeRequired)
                return c.Invoke(func);

            return func();
        }

        /// <summary>
        /// The page's scroll offset lives on the DOM documentElement, reached through reflection on
        /// the COM object. It returns 0 when no document or body is loaded.
        /// </summary>
        public static int GetBrowserScrollTop(this WebBrowser browser)
        {
            if (browser.IsDisposed || browser.Document == null || browser.Document.Body == null)
                return 0;
            
            var domDocument = browser.Document.DomDocument;
            var documentElement = domDocument.GetType().InvokeMember("documentElement", System.Reflection.BindingFlags.GetProperty, null, domDocument, null);
			
            return (int) documentElement.GetType().InvokeMember("scrollTop", System.Reflection.BindingFlags.GetProperty, null, documentElement, null);
        }

        /// <summary>
        /// Moves by delta times units pixels. With a 15-pixel font and a 600-pixel-high browser,
        /// Vertical moves 45 pixels per unit and ViewPage moves 570. Horizontal moves Width/8.
        /// Bottom jumps to the end for positive units and to the top otherwise.
        /// </summary>
        public static void ScrollBrowser(this WebBrowser browser, ScrollAmount amount, decimal units)
        {
	        if (browser.IsDisposed || browser.Document == null || browser.Document.Body == null)
		        return;

	        const System.Reflection.BindingFlags scrollPropertyGet = System.Reflection.BindingFlags.GetProperty;
			
	        var prop = amount == ScrollAmount.Horizontal ? "scrollLeft" : "scrollTop";

	        var scrollRect = browser.Document.Body.ScrollRectangle;
	        var domDocument = browser.Document.DomDocument;
	        
	        var documentElement = domDocument.GetType().InvokeMember("documentElement", scrollPropertyGet, null, domDocument, null);
	        
	        int offsetNew;

	        var bigger = units > 0;

	        if (amount == ScrollAmount.Bottom && bigger)
		        offsetNew = scrollRect.Height;
	        else if (amount == ScrollAmount.Bottom && !bigger)
		        offsetNew = 0;
	        else
	        {
		        var delta =
			        amount == ScrollAmount.Vertical ? browser.Font.Height * 3 :
			        amount == ScrollAmount.ViewPage ? browser.Height - browser.Font.Height * 2 : // overlap by blank row
			        /* Horizontal */                  browser.Width / 8;
		        
		        offsetNew = (int) documentElement.GetType().InvokeMember(prop, scrollPropertyGet, null, documentElement, null);
		        offsetNew += (int) (delta * units);

		        // The result is clamped to 0 and to the body's scroll height, or to its scroll
		        // width for horizontal moves.
		        if (offsetNew < 0)
			        offsetNew = 0;
		        else if (amount != ScrollAmount.Horizontal && offsetNew > scrollRect.Height)
			        offsetNew = scrollRect.Height;
		        else if (amount == ScrollAmount.Horizontal && offsetNew > scrollRect.Width)
			        offsetNew = scrollRect.Width;
	        }
			
	        documentElement.GetType().InvokeMember(prop, System.Reflection.BindingFlags.SetProperty, null, documentElement, new object[] { offsetNew });
        }

		/// <summary>
		/// For example, with Panel1MinSize 25, a width of 300, Panel2MinSize 25 and SplitterWidth 4,
		/// the maximum is 271, so 400 becomes 271. At a width of 40 the maximum is 11, below
		/// Panel1MinSize, so nothing is assigned. Assigning an out-of-range SplitterDistance would throw.
		/// </summary>
		public static void SetSplitterDistanceSafe(this SplitContainer splitContainer, int value) {
			if (value < splitContainer.Panel1MinSize)
				value = splitContainer.Panel1MinSize;
		
			var max = splitContainer.Orientation == Orientation.Vertical ?
				splitContainer.ClientSize.Width : splitContainer.ClientSize.Height;
			max -= splitContainer.Panel2MinSize + splitContainer.SplitterWidth;

			if (value > max)
				value = max;
				
			if (value < splitContainer.Panel1MinSize)
				return;

			splitContainer.SplitterDistance = value;
		}
	}
}
