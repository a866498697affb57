/*
 * Builds a WPF tree view with a node-style API. The tree and each item expose a typed Nodes
 * collection over their WPF Items. Each item's header is a horizontal panel holding an image, text
 * and optional extra content. Images are looked up by key in a dictionary that handlers of the
 * InitImages event fill when the tree is built and when the theme changes. A memento records which
 * children are expanded, matched by text, and sets them expanded again on dispose, so a subtree
 * can be refilled without collapsing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuaneniaSoftware.Windows;
using Microsoft.CodeAnalysis;

namespace LINQPad.UI;

/// <summary>
/// Takes a snapshot of the expanded children below Node when constructed. Dispose applies it back
/// to the same node, so a using block around code that refills the node reopens children whose text
/// still matches.
/// </summary>
class WpfTreeStateMemento : WpfTreeStateMementoItem, IDisposable
{
	public readonly TreeViewItemEx Node;
	WpfTreeViewEx _treeView;

	public WpfTreeStateMemento(TreeViewItemEx node) : base(node) {
		Node = node;
		_treeView = node.TreeView;
		if (_treeView != null) {
		}
	}

	public void Dispose() {
		try {
			Restore(Node);
		}
		finally {
		}
	}
}

/// <summary>
/// Recursive record of expansion state: each level keeps only its expanded children, keyed by Text,
/// with their own expanded children below them.
/// </summary>
class WpfTreeStateMementoItem
{
	readonly string Text;
	
	readonly Dictionary<string, WpfTreeStateMementoItem> ExpandedNodes;

	public WpfTreeStateMementoItem(TreeViewItemEx node) {
		Text = node.Text;
		// Grouping by Text stops ToDictionary from throwing on duplicate texts. Among siblings
		// with the same text, only the first expanded one is recorded.
		ExpandedNodes = node.Items.Cast<TreeViewItemEx>().Where(n => n.IsExpanded)
			.GroupBy(n => n.Text)
			.ToDictionary(g => g.Key, g => new WpfTreeStateMementoItem(g.First()));
	}

	/// <summary>
	/// Only expands nodes. Children missing from the snapshot keep their current state. Every
	/// current child whose text matches a key is expanded, duplicates included, and each gets the
	/// same nested state.
	/// </summary>
	public void Restore(TreeViewItemEx node) {
		foreach (TreeViewItemEx item in node.Items)
			if (ExpandedNodes.TryGetValue(item.Text, out var info)) {
				info.Restore(item);
				item.IsExpanded = true;
			}
	}
}

class WpfTreeViewEx : System.Windows.Controls.TreeView {
	public readonly TreeViewItemCollection Nodes;
	
    /// <summary>
    /// Without this override the subclass would look up a style keyed by its own type. Pointing the
    /// key at TreeView reuses the standard tree look.
    /// </summary>
    static WpfTreeViewEx() {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(WpfTreeViewEx), new FrameworkPropertyMetadata(typeof(TreeView)));
    }

    public readonly Dictionary<string, ImageSource> Images = new Dictionary<string, ImageSource>();

	public WpfTreeViewEx() {
		this.Nodes = new TreeViewItemCollection(Items);

		// Item containers are virtualized and recycled, so a container can be reused for a
		// different item as the view scrolls.
		this.SetValue(VirtualizingStackPanel.IsVirtualizingProperty, true);
		this.SetValue(VirtualizingStackPanel.VirtualizationModeProperty, VirtualizationMode.Recycling);
		
		// No outside handler can be attached to InitImages while the constructor runs. Here, only
		// a derived override of OnInitImages can add images.
		OnInitImages();

		ApplyTheme(true);
		TreeViewTypeAhead.SetIsEnabled(this, true);
	}
	
	/// <summary>
	/// With init false, the images are raised again and every node in the whole tree refreshes its
	/// image. The background brush is set in both cases.
	/// </summary>
	public virtual void ApplyTheme(bool init) {
		if (!init) {
			OnInitImages();
			foreach (var node in this.Nodes.Descend(n => n.Nodes))
				node.UpdateImage();
		}
		this.Background = ThemerX.IsDark ? ThemerX.ContainerLowestBrushNoMica : ThemerX.ContainerLowerBrushNoMica;
	}	
	
	protected override void OnKeyDown(KeyEventArgs e) {
		// Ctrl+PageUp and Ctrl+PageDown skip the base TreeView handling, so they stay unhandled
		// and keep bubbling to the ancestors.
		if (e.Key is Key.PageUp or Key.PageDown)
			if (KeyboardManager.Modifiers == ModifierKeys.Control)
				return;
		base.OnKeyDown(e);
	}
	
	protected override void OnPreviewMouseWheel(MouseWheelEventArgs e) {
		// Shift+wheel scrolls sideways by one line per event. A positive delta (wheel up) moves
		// left. The method returns without calling base even when the template gives no
		// ScrollViewer.
		if (KeyboardManager.Modifiers == ModifierKeys.Shift) {
			if (VisualTreeHelper.GetChild(this, 0) is Decorator {Child: ScrollViewer viewer}) {
				if (e.Delta > 0) viewer.LineLeft(); else viewer.LineRight();
				e.Handled = true;
			}
			return;
		}

        // On Mac with no modifiers, the offset moves by the delta times a factor. For example,
        // delta 120 with factor 0.5 scrolls up by 60. Base is not called in that case.
        if (KeyboardManager.Modifiers == ModifierKeys.None && GlobalConstants.IsMac
        	&& VisualTreeHelper.GetChild(this, 0) is Decorator {Child: ScrollViewer viewer2}) {
			viewer2.ScrollToVerticalOffset(viewer2.VerticalOffset - e.Delta * XPConfig.MacWheelScrollFactorY);
        }
		else 
			base.OnPreviewMouseWheel(e);
    }

	public event EventHandler InitImages;
	
	protected virtual void OnInitImages() {
		InitImages?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Keys come from the source text of the argument. The call AddImages([WpfImages.Table,
	/// WpfImages.Column]) passes the expression "[WpfImages.Table, WpfImages.Column]". Trimming the
	/// brackets and splitting on commas, then on dots, gives the keys "Table" and "Column". Only a
	/// bracketed list of member accesses yields matching keys.
	/// </summary>
	public void AddImages(ImageSource[] images, [CallerArgumentExpression("images")] string expr = null) {
		var keys = expr[1..^1].Split(',');
		var ix = 0;
		foreach (var image in images)
			Images.Add(keys[ix++].Split('.').Last().Trim(), image);
	}

	public TreeViewItem SelectedNode {
		get => (TreeViewItem)SelectedItem;
		// A non-null value selects that item and scrolls it into view. Null clears the current
		// selection, if there is one.
		set {
			if (value != null) {
				value.IsSelected = true;
				value.BringIntoViewForReal();
			}
			else if (SelectedNode != null) SelectedNode.IsSelected = false;
		}
	}

	public virtual ContextMenu GetContextMenu() => null;

	protected override void OnMouseRightButtonDown(MouseButtonEventArgs e) {
		// The node under the pointer wins. The tree's own menu is used only when the click lands
		// outside every item.
		var hitTest = this.HitTestForReal(Mouse.GetPosition(this)).FindParent<TreeViewItemEx>();
		if (hitTest != null) {
			var menu = hitTest.GetContextMenu();
			if (menu != null) {
				e.Handled = true;
				
				// The node is highlighted while its menu is open. The Closed handler below removes
				// the highlight.
				hitTest.Background = ThemerX.Highlight.WithTransparency(80).ToBrush();
				menu.PlacementTarget = this;

				// Each right-click adds a new handler. It removes itself on close, so handlers do
				// not pile up on the menu.
				RoutedEventHandler onClosed = null;
				onClosed = (sender, args) => {
					hitTest.Background = Brushes.Transparent;
					menu.Closed -= onClosed;
				};
				
				menu.Closed += onClosed;
				
				void Open() => menu.IsOpen = true;
				DispatcherExtensions.RunBackground(Open);
				
			}
		}
		else
		{
			var menu = GetContextMenu();
			if (menu != null) {
				e.Handled = true;
				menu.PlacementTarget = this;
				menu.IsOpen = true;
			}
		}


		// Base still runs even when a menu was shown and the event marked handled.
		base.OnMouseRightButtonDown(e);
    }

    // only a Windows Forms TreeView thing
    internal void BeginUpdate() {
    }
    internal void EndUpdate() {
    }

	public bool IsDisposed => Settings.IsShuttingDown;
	public bool IsHandleCreated => true;
}

// akin to TreeNodeCollection
class TreeViewItemCollection : TypedCollectionProxy<TreeViewItemEx> {
	public TreeViewItemCollection(System.Collections.IList parent) : base(parent) {}

	/// <summary>
	/// Linear search by ItemKey. Returns null when no item matches, and the first item when several
	/// share a key.
	/// </summary>
	public TreeViewItemEx this[string key] => this.FirstOrDefault(item => item.ItemKey == key);
}

class TreeViewItemEx : System.Windows.Controls.TreeViewItem
{
	public string ItemKey;
	public readonly WpfTreeViewEx TreeView;
	public readonly TreeViewItemCollection Nodes;

	public UIElement MenuPlacementTarget => _panel;
	
	Color _foreColor;
	Image _image = new Image();
	StackPanel _panel = new StackPanel {Orientation = Orientation.Horizontal, Margin = new Thickness(0,0.5,0,1)};
	TextBlock _textBlock = new TextBlock();
	public readonly ContentPresenter ExtraContent = new ContentPresenter();

	public TreeViewItemEx(WpfTreeViewEx treeView, string text = "") {
		TreeView = treeView;
		
		// Sets the style explicitly for the same reason as the tree's static constructor.
		// FindResource throws if no such style is found.
		this.Style = (Style)this.FindResource(typeof(System.Windows.Controls.TreeViewItem)); 
		this.SetMargin(top: 1 - ThemerX.TextBottomMarginAdjustment*2);
		
		// base.Items is used here because the Items property below just returns Nodes.
		Nodes = new TreeViewItemCollection(base.Items);
		_image.Width = _image.Height = 15;
		_image.Margin = new Thickness(3, 0,5, 0);
		_textBlock.SetMargin(top: -ThemerX.TextBottomMarginAdjustment*2);
		ExtraContent.SetMargin(top: -ThemerX.TextBottomMarginAdjustment*2);
		
		_textBlock.Padding = new Thickness(0, 0, 2, 0);
		
		_textBlock.VerticalAlignment 
		= _image.VerticalAlignment 
		= ExtraContent.VerticalAlignment
			= VerticalAlignment.Center;

		_panel.Children.Add(_image);
		_panel.Children.Add(_textBlock);
		_panel.Children.Add(ExtraContent);
		this.Header = _panel;
		this.Text = text;
		
		RequestBringIntoView += WpfTreeViewEx_RequestBringIntoView;
	}
    /// <summary>
    /// Bringing an item into view can also scroll sideways. The handler saves the horizontal offset
    /// and undoes the first scroll change that moves it further right, while the vertical scroll
    /// stays.
    /// </summary>
    private void WpfTreeViewEx_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) {
        var scrollViewer = TreeView.GetScrollViewer();
        if (scrollViewer == null) return;
        if (PresentationSource.FromDependencyObject(this) == null) return;
	        
        var offset = scrollViewer.HorizontalOffset;
        void Scroll(object sender, ScrollChangedEventArgs e) {
	        scrollViewer.ScrollChanged -= Scroll;
	        if (scrollViewer.HorizontalOffset > offset)
		        scrollViewer.ScrollToHorizontalOffset(offset);
        }

        scrollViewer.ScrollChanged += Scroll;
        // The one-shot handler is also removed via the dispatcher, so it never lingers when no
        // scroll change occurs.
        void Detach() => scrollViewer.ScrollChanged -= Scroll;
        DispatcherExtensions.RunBackground(Detach);
    }

    /// <summary>
    /// Builds new visuals that copy the header's image, text and text-only extra content. The live
    /// header panel stays where it is.
    /// </summary>
    public StackPanel HeaderSnapshot => new StackPanel {
    	Orientation = Orientation.Horizontal
    }.AddChildren(
        new Image {
            Source = this._image?.Source,
            Width = this._image.Width,
            Height = this._image.Height,
            Margin = this._image.Margin
        },
        new TextBlock {
            Text = this._textBlock.Text,
            Foreground = this._textBlock.Foreground,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = this._textBlock.Margin,
            Padding = this._textBlock.Padding
        },
        (this.ExtraContent.Content as TextBlock) is { } extra ? new TextBlock {
            Text = extra.Text,
            Foreground = extra.Foreground,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = extra.Margin,
            Padding = extra.Padding
        } : null);

    public TreeViewItemCollection Items => Nodes;

	public virtual ContextMenu GetContextMenu() => null;

	protected override void OnPreviewKeyUp(KeyEventArgs e) {
		// The Apps (menu) key opens the node's menu, but only when this item itself has keyboard
		// focus. The menu appears below the header panel, not at the mouse.
		if (e.Key == Key.Apps && this.IsKeyboardFocused) {
			var menu = GetContextMenu();
			if (menu != null) {
				e.Handled = true;
				menu.PlacementTarget = _panel;
				menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
				void Open() => menu.IsOpen = true;
				DispatcherExtensions.RunBackground(Open);
			}
		}
		base.OnPreviewKeyUp(e);
    }

	protected Color ForeColor {
		get => _foreColor;
		set => _textBlock.Foreground = (_foreColor = value).ToBrush();
	}

	public string Text {
		get => _text;
		set => _text = _textBlock.Text = value;
	}

	/// <summary>
	/// Joins the texts from the top-level item down with backslashes, such as "Server\Db\Table". A
	/// top-level item's Parent is the tree, not an item, so the cast gives null and the path starts
	/// there.
	/// </summary>
	public string FullPath => (Parent != null ? Parent.FullPath + "\\" : "") + Text;

	string _text;
	
	public string ImageKey {
		get => _imageKey;
		set {
			_imageKey = value;
			UpdateImage();
		}
	}
	private string _imageKey;
	
	public string SelectedImageKey;
	/// <summary>
	/// The key is resolved in this order: the tree's Images dictionary, then a file path that
	/// exists on disk, then no image. Folder icons get 16 pixels and a tighter margin. Other icons
	/// get 15 pixels.
	/// </summary>
	internal void UpdateImage()
	{
		_image.Source = !string.IsNullOrEmpty(ImageKey) && TreeView != null
			? TreeView.Images.TryGetValue(ImageKey, out var imageFromKey) 
				? imageFromKey
				: Uri.TryCreate(ImageKey, UriKind.RelativeOrAbsolute, out var uri) && System.IO.File.Exists(ImageKey)
					? new BitmapImage(uri)
					: null
			: null;
			
		if (_image.Source == WpfImages.FolderClosed || _image.Source == WpfImages.FolderOpened) {
			_panel.Margin = new Thickness(0,0,0,0.5);
			_image.Height = _image.Width = 16;
		}
		else {
			_panel.Margin = new Thickness(0,0.5,0,1);
			_image.Height = _image.Width = 15;
		}
	}

	public new TreeViewItemEx Parent {
		get => base.Parent as TreeViewItemEx;
	}

	public void InsertAlphabetically(TreeViewItemEx node, StringComparer comparer) {
		// Fast path: a node that sorts after the last child is appended. Otherwise it goes before
		// the first child that sorts after it. Inserting "b" into ["a","c"] finds "c" at index 1
		// and gives ["a","b","c"]. Equal texts stay ahead of the new node.
		if (!Nodes.Any() || comparer.Compare(Nodes[Nodes.Count - 1].Text, node.Text) < 0) {
			Nodes.Add(node);	
		}
		else {
			var insertPos = Nodes.Indexify().Where(x => comparer.Compare(x.Item.Text, node.Text) > 0).FirstOrDefault();
			if (insertPos.Item == null) Nodes.Add(node);
			else Nodes.Insert(insertPos.Index, node);
		}
	}

	Point? _dragStart;
	
	protected override void OnMouseMove(MouseEventArgs e) {
		// Drag detection only works on the selected item. The first move with the button pressed
		// records a start point. Moving more than 3 units from it raises OnItemDrag once and
		// resets.
		if (this.IsSelected) {
			if (e.LeftButton == MouseButtonState.Released)
				_dragStart = null;

			if (e.LeftButton == MouseButtonState.Pressed) {
				if (!_dragStart.HasValue) 
					_dragStart = e.GetPosition(this);
				else if (_dragStart.Value.DistanceTo(e.GetPosition(this)) > 3) {
					OnItemDrag();
					_dragStart = null;
				}
			}
		}
		
		base.OnMouseMove(e);
	}

	protected virtual void OnItemDrag() {}

	bool _leftMouseDown;
	
	protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e) {
		// Tracked through the preview events, so OnExpanded can tell whether the left button is
		// down when the item expands.
		_leftMouseDown = true;
		base.OnPreviewMouseLeftButtonDown(e);
	}
	
	protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e) {
		_leftMouseDown = false;
		base.OnPreviewMouseLeftButtonUp(e);
	}

	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
		base.OnMouseLeftButtonDown(e);
	}

	protected override async void OnExpanded(RoutedEventArgs e) {
		// Captured before base.OnExpanded runs. Expanding by mouse while the tree lacks keyboard
		// focus and has a selection brings this item back into view after yielding to the
		// dispatcher.
		var bringIntoViewRequired = !this.TreeView.IsKeyboardFocusWithin && _leftMouseDown && this.TreeView.SelectedItem != null;
		base.OnExpanded(e);

		if (bringIntoViewRequired) {
			await DispatcherExtensions.YieldBackground();
			this.BringIntoView();
		}
	}
}
