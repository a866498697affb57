/*
 * Base dialog window that centres on its owner, hides minimise and maximise, and handles two
 * keyboard gestures: Ctrl+Enter (Windows modifier on Mac) calls Accept, and tab-switch
 * combinations cycle the window's single TabControl.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaneniaSoftware.Windows;

namespace LINQPad.UI
{
	internal class DialogWindow : WindowEx
	{
		protected string _entryStackTrace;

		public DialogWindow() : base( false /* this class sets its own DialogResult */ )
		{
			if( ThemerX.UseMica )
				MicaEnabled = true;
						
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			HideMaximizeButton = HideMinimizeButton = true;

			Loaded += ( _, _ ) =>
			          {
				          if( !GlobalConstants.IsMac && Owner != null )
					          ShowInTaskbar = false;
			          };
		}

		public virtual void Accept()
		{
			// Accept acts once; after DialogResult is set, further calls do nothing. A failure to
			// set it is rethrown with the window type and _entryStackTrace appended.
			if( DialogResult != null )
				return;

			try
			{
				DialogResult = true;
			}
			catch( Exception ex )
			{
				throw new InvalidOperationException( ex.Message + " (from " + GetType().FullName + ") " + _entryStackTrace, ex );
			}
		}

		protected override void OnPreviewKeyDown( KeyEventArgs e )
		{
			var modifiers = XPConfig.GetModifiers.Invoke();

			if( !e.Handled )
			{
				var switchTab = ( GlobalConstants.IsMac && e.RealKey() is Key.OemOpenBrackets or Key.OemCloseBrackets && modifiers == ( ModifierKeys.Shift | ModifierKeys.Windows ) )
				                || ( e.RealKey() == Key.Tab && ( modifiers == ModifierKeys.Control || modifiers == ( ModifierKeys.Shift | ModifierKeys.Control ) ) )
				                || ( !GlobalConstants.IsMac && e.RealKey() is Key.PageUp or Key.PageDown && modifiers == ModifierKeys.Control );

				if( switchTab )
				{
					var tabControls = this.FindVisualChildren<TabControl>().ToArray();
					// Switching happens only with exactly one TabControl; with none or several the
					// key passes on.
					if( tabControls.Length == 1 )
					{
						e.Handled = true;
						var forward = e.RealKey() is Key.PageDown or Key.OemCloseBrackets || e.RealKey() == Key.Tab && modifiers == ModifierKeys.Control;
						// Selection wraps: with three tabs, forward from index 2 goes to 0 and
						// back from 0 goes to 2.
						tabControls[ 0 ].SelectedIndex = forward
						                                 ? tabControls[ 0 ].SelectedIndex == tabControls[ 0 ].Items.Count - 1 ? 0 : tabControls[ 0 ].SelectedIndex + 1
						                                 : tabControls[ 0 ].SelectedIndex == 0 ? tabControls[ 0 ].Items.Count - 1 : tabControls[ 0 ].SelectedIndex - 1;
					}
				}
			}

			// On Mac the accept gesture runs even when an earlier step marked the key handled.
			if( ( !e.Handled || GlobalConstants.IsMac ) && DialogResult == null && e.RealKey() == Key.Return && modifiers == ( GlobalConstants.IsMac ? ModifierKeys.Windows : ModifierKeys.Control ) )
			{
				e.Handled = true;
				Accept();
			}

			base.OnPreviewKeyDown( e );
		}
	}
}
