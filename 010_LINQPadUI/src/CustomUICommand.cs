/*
 * Defines routed WPF commands that carry menu metadata (group, icon, visibility, check state,
 * search tag) and optional central handlers, plus fluent helpers that set that metadata while
 * command tables are built. A CustomUICommand can produce a command binding that wraps its execute
 * delegate in exception handling, and can build menu item adapters that UpdateMenuItem refreshes
 * after first running the on-menu-show callback. The main menu item is created lazily and cached
 * until ResetMainMenuItem clears it. CommandGroup nests groups so each command can report a
 * readable location path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LINQPad.Controls;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;


namespace LINQPad.UI
{
	internal class SubmenuCommand : RoutedUICommand
	{
		public bool NeedsMenuSeparator;
		public readonly CommandGroup CommandGroup;
		
		public SubmenuCommand(string text, CommandGroup commandGroup)
		{
			Text = text;
			CommandGroup = commandGroup;
		}
	}
	
	internal class CustomUICommand : RoutedUICommand
	{
		public bool NeedsMenuSeparator;
		public bool IsChecked;
		public bool IsVisible = true;
		public bool IsEnabled = true;
		public string InputGestureTextOverride;
		public bool ExcludeFromSearch;
		public readonly bool IsMainMenuItem;
		public string SearchTag;
		public string OriginalText;
		
		/// <summary>
		/// The gestures array is wrapped in an InputGestureCollection only when given; OriginalText
		/// keeps the constructor text even if Text is later changed.
		/// </summary>
		public CustomUICommand(string name, string text, CommandGroup group, ImageSource image = null, InputGesture[] gestures = null, 
			bool isMainMenuItem = false, Action<ExecutedRoutedEventArgs> globalExecute = null, Action<CanExecuteRoutedEventArgs> globalCanExecute = null, 
				Action<CustomUICommand> globalOnMenuShow = null) : 
			base(text, name, typeof (GuiWindow), gestures == null ? null : new InputGestureCollection(gestures))
		{
			Icon = image;
			Group = group;
			OriginalText = text;

			this._globalExecute = globalExecute;
			this._globalCanExecute = globalCanExecute;
			this._globalOnMenuShow = globalOnMenuShow;
			this.IsMainMenuItem = isMainMenuItem;
		}

		/// <summary>
		/// Only main-menu commands get a cached adapter; for others null is returned and, since
		/// null is not stored, the condition is re-evaluated on every access.
		/// </summary>
		public MenuItemAdapter MainMenuItem => _mainMainItem ?? (_mainMainItem = IsMainMenuItem ? CreateMenuItem() : null);
		public void ResetMainMenuItem() => _mainMainItem = null;
		public bool HasCentralHandler => _globalExecute != null;
		
		public CommandBinding GetGlobalBinding()
		{
			// Commands without a central execute delegate get no binding, so they rely on handlers
			// bound elsewhere.
			if (_globalExecute == null)
				return null;

			var cb = new CommandBinding(this, 
				(sender, args) => 
				{
					// Handled is set before the delegate runs, so routing stops even when the
					// delegate throws.
					args.Handled = true;

					try
					{
						_globalExecute(args);
					}
					catch (Exception ex) when (!System.Diagnostics.Debugger.IsAttached && ex is not TerminalException)
					{
						// Exceptions go to the program-wide handler, except when a debugger is
						// attached or the exception is a TerminalException; those propagate.
						Program.HandleException(ex);
					}
				}, 
				(sender, args) => 
				{
					// A disabled command skips the custom can-execute delegate entirely; the
					// delegate can only turn an enabled command off.
					args.CanExecute = IsEnabled;

					if (IsEnabled)
						_globalCanExecute?.Invoke(args);
					
					// When not executable, routing continues so another binding further along the
					// route can still handle the command.
					if (!args.CanExecute)
					{
						args.Handled = false;
						args.ContinueRouting = true;
					}
				});
			
			return cb;
		}

		public MenuItemAdapter CreateMenuItem()
		{
			// The icon is converted to an image only when present; a null Icon passes null.
			var mi = MainMenu.MenuItemAdapterFactory.Create(this, Icon?.ToImage());

			UpdateMenuItem(mi);

			return mi;
		}

		public System.Windows.Controls.MenuItem CreateWpfMenuItem()
		{
			var mi = new WpfMenuItemAdapter(this, Icon?.ToImage());
			
			UpdateMenuItem(mi);
			
			// Only the WPF MenuItem is returned, so the adapter itself is not kept.
			return mi.MenuItem;
		}

		public void UpdateMainMenuItem()
		{
			if (MainMenuItem != null)
				UpdateMenuItem(MainMenuItem);
		}
		
		private void UpdateMenuItem(MenuItemAdapter mi = null)
		{
			// The callback runs even when there is no menu item, letting it adjust IsChecked,
			// IsEnabled or Text before the adapter reads them.
			_globalOnMenuShow?.Invoke(this);

			mi ??= MainMenuItem;
			
			// With no argument and no main menu item, or with null Text, nothing is pushed to the
			// adapter.
			if (mi == null || Text == null)
				return;

			mi.Update(this);
		}
		
		public override string ToString() => this.Name + " " + this.InputGestures?.GetDisplayString();

		MenuItemAdapter _mainMainItem;
		
		public ImageSource Icon;
		public CommandGroup Group;

		private Action<ExecutedRoutedEventArgs> _globalExecute;
		private Action<CanExecuteRoutedEventArgs> _globalCanExecute;
		private Action<CustomUICommand> _globalOnMenuShow;
	}

	static class CustomUICommandExtensions
	{
		/// <summary>
		/// Builds gesture lists, e.g. Key.F5.Also(Key.F5, ModifierKeys.Control) yields [(F5, None),
		/// (F5, Control)].
		/// </summary>
		public static (Key, ModifierKeys)[] Also(this Key existing, Key key, ModifierKeys modifier = ModifierKeys.None) => [ (existing, ModifierKeys.None), (key, modifier) ];
		public static (Key, ModifierKeys)[] Also(this (Key, ModifierKeys) existing, Key key, ModifierKeys modifier = ModifierKeys.None) => [ existing, (key, modifier) ];
		public static IEnumerable<(Key, ModifierKeys)> Also(this IEnumerable<(Key, ModifierKeys)> existing, Key key, ModifierKeys modifier) => existing.Append((key, modifier));
		
		public static CustomUICommand AlwaysHide(this CustomUICommand cmd)
		{
			cmd.IsVisible = false;
			return cmd;
		}

		public static CustomUICommand Separate(this CustomUICommand cmd)
		{
			cmd.NeedsMenuSeparator = true;
			return cmd;
		}

		public static SubmenuCommand Separate(this SubmenuCommand cmd)
		{
			cmd.NeedsMenuSeparator = true;
			return cmd;
		}

		/// <summary>
		/// A plain RoutedUICommand has no separator field, so it is recorded in a shared lookup
		/// instead.
		/// </summary>
		public static RoutedUICommand Separate(this RoutedUICommand cmd)
		{
			AllCommands.SpecialSeparatorLookup.Add(cmd);
			return cmd;
		}
		
		public static CustomUICommand WithSearchTag(this CustomUICommand cmd, string tag)
		{
			cmd.SearchTag = tag;
			return cmd;
		}	
		
		#region misc accessors
		
		/// <summary>
		/// Quanenia edit actions get "Editor" plus the type name without its "Action" suffix, e.g.
		/// "CutAction" becomes "EditorCut". Anything else unnamed yields an empty string, not null.
		/// </summary>
		public static string GetName(this ICommand cmd)
		{
			if (cmd is RoutedUICommand ruic && !string.IsNullOrEmpty(ruic.Name))
				return ruic.Name;
				
			if (cmd is QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation.EditActionBase eab && eab.GetType().Name.EndsWith("Action"))
				return "Editor" + eab.GetType().Name.Substring(0, eab.GetType().Name.Length - "Action".Length);
			
			return "";
		}
		
		public static string GetDisplayText(this RoutedUICommand cmd) => cmd is CustomUICommand && !string.IsNullOrEmpty(((CustomUICommand)cmd).OriginalText) ? ((CustomUICommand)cmd).OriginalText : cmd.Text;
		
		/// <summary>
		/// E.g. a main-menu command in group "Edit" under "Tools" reports "Tools → Edit Menu";
		/// non-main-menu ones end in " Commands".
		/// </summary>
		public static string GetDisplayLocation(this RoutedUICommand cmd) => 
			cmd is CustomUICommand ccmd ? ccmd.Group.Path + (ccmd.IsMainMenuItem ? " Menu" : " Commands") :
			cmd is QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation.EditActionBase ? "Editor Commands" : "Edit Menu";
		
		#endregion
	}

	internal class CommandGroup : System.Collections.ObjectModel.Collection<ICommand>
	{
		public readonly string Name;
		public readonly bool OnMenu;
		public readonly CommandGroup Parent;
		/// <summary>
		/// Walks up the parents recursively, joining names with arrows from the root down.
		/// </summary>
		public string Path => Parent == null ? Name : Parent.Path + " → " + Name;
		
		public CommandGroup(string name, bool onMenu = false, CommandGroup parent = null)
		{
			Name = name;
			OnMenu = onMenu;
			Parent = parent;
		}
	}
}
