/*
 * Shows a Roslyn syntax node's tree as a filterable tree list, a graph of the selected subtree, a
 * read-only property grid and a diagnostics box, all docked in one panel. The constructor walks up
 * the node's type to find the C# or Visual Basic Roslyn assembly, builds the layout, wires the
 * toolbar and then calls Update to install the root wrapper. Every selection change goes through
 * HandleSelectionChange, which redraws the graph, fills the grid and diagnostics and reports the
 * selected span to the host. UpdateCursor works the other way, mapping an editor span back to a
 * tree item. While the host callback runs, the _suspendCaretChange flag makes UpdateCursor ignore
 * calls, so a caret move the callback makes is not fed back into the selection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Microsoft.Msagl.WpfGraphControl;
using QuaneniaSoftware.Windows.Controls.Grids;
using QuaneniaSoftware.Windows.Controls.Grids.PropertyData;
using QuaneniaSoftware.Windows.Data.Filtering;

using System.Windows.Data;
using System.ComponentModel;
using System.Windows.Input;
using LINQPad;
using LINQPad.UI;
using System.Runtime.CompilerServices;
using Brushes = System.Windows.Media.Brushes;

namespace LINQPad.SyntaxVisualizer
{
    /// <summary>
    /// Dispose only clears the property grid's object and the host callbacks; the child controls
    /// are left to WPF.
    /// </summary>
    internal class SyntaxTreeControl : DockPanel, IDisposable
    {
        /// <summary>
        /// Both are typed as object because Roslyn members are reached through dynamic. _syntaxTree
        /// is compared by reference in Update and UpdateCursor to decide whether the wrapper tree
        /// must be rebuilt.
        /// </summary>
        object _syntaxTree, _syntaxNode;
        /// <summary>
        /// Root of the wrapper tree shown in the list. It is compared with the selection to hide
        /// Select Parent and to send a null span to the host.
        /// </summary>
        SyntaxWrapper _rootWrapper;
        Action _refreshAction;
        Action<object> _generateButtonAction;
        /// <summary>
        /// Receives the current syntax tree and the selected wrapper's full span, or null when the
        /// root is selected. It is called on selection changes and while hovering graph nodes.
        /// </summary>
        Action<object, object> _objectSelectedAction;
        /// <summary>
        /// Assembly of the first Roslyn language type found in the node's base chain;
        /// SyntaxWrapper.Get needs it to build wrappers.
        /// </summary>
        Assembly _languageAssembly;
        Action<object, string> _dumpAction;

        AutomaticGraphLayoutControl _graphControl;
        TreeListView _treeListView;
        SyntaxWrapperTreeListAdapter _treeListAdapter;
        PropertyGrid _propertyGrid;
        Label lblNodeTypeName;
        TextBox txtDiagnostics;
        Border panDiagnostics;
        WpfLinkLabel llBuild;
        ToolButton btnGraphUp;
        SyntaxVisualizerToolBar tbMain;
        Grid grdVisualizer;

        /// <summary>
        /// Always null, because the toolbar is docked inside the panel itself.
        /// </summary>
        public UIElement Toolbar => null;

        /// <summary>
        /// True only while InvokeObjectSelectedAction is running the host callback.
        /// </summary>
        bool _suspendCaretChange;

        /// <summary>
        /// Null when nothing is selected or the selection is not a SyntaxWrapper.
        /// </summary>
        SyntaxWrapper SelectedItem => _treeListView.SelectedItem as SyntaxWrapper;

        public SyntaxTreeControl(object syntaxNode, string declarationFilter = null, Action refreshAction = null,
            Action<object, object> objectSelectedAction = null, Action<object> generateButtonAction = null, Action<object, string> dumpAction = null)
        {
            var type = syntaxNode.GetType();

            // Walks base types until one lies in the C# or Visual Basic namespace. A C# syntax
            // type stops at once. A type with neither namespace in its chain reaches object, whose
            // namespace is System, and the loop throws.
            while (type.Namespace != "Microsoft.CodeAnalysis.CSharp" && type.Namespace != "Microsoft.CodeAnalysis.VisualBasic")
            {
                if (type == typeof(object))
                    throw new InvalidOperationException("Cannot use SyntaxTreePanel except with SyntaxNode types.");

                type = type.BaseType;
            }

            _languageAssembly = type.Assembly;
            _refreshAction = refreshAction;
            _objectSelectedAction = objectSelectedAction;
            _generateButtonAction = generateButtonAction;
            // Without a host dump action, the default dumps the object under the given heading,
            // three levels deep.
            _dumpAction = dumpAction ?? new Action<object, string>((obj, heading) => obj.Dump(heading, depth: 3));

            this.BindToTheme(BackgroundProperty, nameof(ThemerX.AmbientBackgroundBrush));
            tbMain = new SyntaxVisualizerToolBar().WithDock();
            // Five columns: the tree list (40 star), a 5 px splitter, the graph (35 star), another
            // splitter, and a fixed 280 px column holding the property grid above the diagnostics
            // box, which is capped at 200 px.
            grdVisualizer = new Grid()
                .AddRowDefinitions(1, false)
                .AddColumnDefinitions(new GridLength(40, GridUnitType.Star), new GridLength(5), new GridLength(35, GridUnitType.Star), new GridLength(5), new GridLength(280, GridUnitType.Pixel))
                .AddChildren(
                    new DockPanel()
                        .AddChildren(
                            new Border { BorderThickness = new Thickness(0, 1, 0, 0) }
                                .BindToTheme(Border.BorderBrushProperty, nameof(ThemerX.ContainerBorderLowBrush))
                                .WithDock()
                                .WithMargin(bottom: 1),
                            tbMain.WithMargin(top: 2, bottom: 3),
                            _treeListView = (_treeListAdapter = new SyntaxWrapperTreeListAdapter()) is var _ss
                                ? new TreeListView
                                {
                                    ItemAdapter = _ss,
                                    IndentIncrement = 15,
                                    AreColumnHeadersVisible = true,
                                    IsRootItemVisible = true
                                }
                                    .BindToTheme(Control.BorderBrushProperty, nameof(ThemerX.ContainerBorderLowBrush))
                                : null
                        )
                        .WithRowColumn(0, 0),


                    new GridSplitter { VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch }
                        .WithRowColumn(0, 1),

                    new Border { BorderThickness = new Thickness(1) }
                        .WithRowColumn(0, 2)
                        .BindToTheme(Border.BorderBrushProperty, nameof(ThemerX.ContainerBorderLowBrush))
                        .AddChildren(
                            new DockPanel()
                                .BindToTheme(BackgroundProperty, nameof(ThemerX.WindowBrush))
                                .AddChildren(
                                    new DockPanel()
                                        .WithDock()
                                        .WithMargin(top: 3, bottom: 5)
                                        .AddChildren(
                                            btnGraphUp = new ToolButton(WpfImages.UpChevron.ToImage(15)) { ToolTip = "Select Parent" }.WithDock(Dock.Left).WithMargin(left: 2),
                                            lblNodeTypeName = new Label
                                                {
                                                    FontWeight = FontWeights.Bold,
                                                    FontSize = ThemerX.DefaultFontSize + 2,
                                                    HorizontalAlignment = HorizontalAlignment.Center
                                                }.WithPadding(1)
                                        ),


                                    llBuild = new WpfLinkLabel
                                        {
                                            Text = "Build this with Roslyn factory methods...",
                                            HorizontalAlignment = HorizontalAlignment.Center
                                        }.WithDock(Dock.Bottom).WithMargin(bottom: 5),

                                    _graphControl = new AutomaticGraphLayoutControl().BindToTheme(BackgroundProperty, nameof(ThemerX.WindowBrush))
                                )
                        ),

                    new GridSplitter { VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch }
                        .WithRowColumn(0, 3),


                    new DockPanel()
                        .WithRowColumn(0, 4)
                        .AddChildren(
                            panDiagnostics = new Border { BorderThickness = new Thickness(1), MaxHeight = 200 }
                                .WithDock(Dock.Bottom)
                                .WithMargin(top: 4)
                                .BindToTheme(Border.BorderBrushProperty, nameof(ThemerX.ContainerBorderLowBrush))
                                .BindToTheme(BackgroundProperty, nameof(ThemerX.ErrorPanelBackground))
                                .AddChildren(
                                    txtDiagnostics = new TextBox
                                    {
                                        TextWrapping = TextWrapping.Wrap,
                                        IsReadOnly = true,
                                        BorderThickness = default,
                                        Background = Brushes.Transparent
                                    }
                                ),

                            _propertyGrid = new PropertyGrid { IsSummaryVisible = false, IsCategorized = false, IsReadOnly = true }
                                .WithRowColumn(0, 4)
                                .BindToTheme(Control.BorderBrushProperty, nameof(ThemerX.ContainerBorderLowBrush))
                        )
                );

            this.AddChildren(grdVisualizer);

            // Adds a tree list column that uses the given template, or else a TextBlock bound to
            // the property path.
            void AddPropertyColumn(string header, string property, DataTemplate template = null)
            {
                _treeListView.Columns.Add(new TreeListViewColumn
                {
                    Header = header,
                    HeaderCellPadding = new Thickness(5, 3, 5, 3),
                    CellTemplate = template ?? new DataTemplate().WithVisualTree(Factory.Create<TextBlock>().AddBinding(TextBlock.TextProperty, new Binding(property)))
                });
            }

            // The Kind cell shows TreeText coloured by the wrapper's ForegroundBrush, with
            // TypeName as its tooltip and a warning icon whose visibility follows
            // DiagnosticsVisibility.
            AddPropertyColumn("Kind", "TreeText", new DataTemplate().WithVisualTree(
                Factory.Create<StackPanel>()
                    .WithOrientation(Orientation.Horizontal)
                    .AddChild(Factory.Create<TextBlock>()
                        .AddBinding(TextBlock.TextProperty, new Binding("TreeText"))
                        .AddBinding(TextBlock.ForegroundProperty, new Binding("ForegroundBrush"))
                        .AddBinding(TextBlock.TextDecorationsProperty, new Binding("TextDecorations"))
                        .AddBinding(ToolTipProperty, new Binding("TypeName")))
                    .AddChild(
                        Factory.Create<Image>()
                            .AddBinding(VisibilityProperty, new Binding("DiagnosticsVisibility"))
                            .WithSource(WpfImages.Warning)
                            .WithWidth(14)
                            .WithHeight(14)
                            .WithMargin(new Thickness(4, 0, 0, 0))
                    )
            ));
            AddPropertyColumn("Property Name", nameof(SyntaxWrapper.TypedPropName));
            AddPropertyColumn("Span", nameof(SyntaxWrapper.FullSpan));

            _treeListView.Columns.Add(new TreeListViewColumn
            {
                Header = "Text",
                DisplayMemberBinding = new Binding(nameof(SyntaxWrapper.SourceText))
            });

            // Every selection change, whether from a click, Update, UpdateCursor, the graph or
            // Select Parent, is funnelled through HandleSelectionChange.
            _treeListView.SelectionChanged += (sender, args) => HandleSelectionChange();

            // The filter reads the toolbar checkboxes when it runs, so it must be re-raised
            // whenever they change.
            var treeFilter = new TreeFilter(tbMain);
            _treeListView.DataFilter = treeFilter;
            _treeListView.IsFilterActive = true;

            _treeListView.SetValue(VirtualizingPanel.ScrollUnitProperty, ScrollUnit.Pixel);
            _treeListView.ContextMenu = GetTreeListContextMenu();

            _propertyGrid.Columns[0].Width = GridLength.Auto;
            // Hides the SyntaxTree, Parent and Children properties so the grid lists only the
            // node's own values; every other row passes.
            _propertyGrid.DataFilter = new PredicateFilter
            {
                Predicate = obj => !(obj is PropertyDescriptorPropertyModel model && model.Name switch { "SyntaxTree" or "Parent" or "Children" => true, _ => false })
            };
            _propertyGrid.IsFilterActive = true;

            // The graph viewer's handlers are attached once the control has loaded.
            _graphControl.Loaded += (sender, args) => ConfigureGraphViewer(_graphControl.GraphViewer);

            // The link sends the raw selected node to the host, or null when nothing is selected.
            if (generateButtonAction != null)
                llBuild.Click += (sender, args) => generateButtonAction(SelectedItem?.Raw);
            else llBuild.SetVisible(false);

            // Collapses everything, then reopens only the root so that its direct children are
            // visible.
            tbMain.btnCollapseTo1.Click += (sender, args) =>
            {
                _treeListView.CollapseAll();

                if (_treeListView.Items.Count > 0)
                    _treeListView.ExpandNode(_treeListView.Items[0]);
            };

            // As above, but each child of the root is expanded too, showing two levels below it.
            tbMain.btnCollapseTo2.Click += (sender, args) =>
            {
                _treeListView.CollapseAll();

                if (_treeListView.Items.Count > 0)
                {
                    _treeListView.ExpandNode(_treeListView.Items[0]);

                    if (_treeListView.Items[0] is SyntaxWrapper wrapper)
                        foreach (var child in wrapper.Children)
                            _treeListView.ExpandNode(child);
                }
            };

            // Collapses the selected subtree, then reopens the selected node so only its immediate
            // children show.
            tbMain.btnCollapseNodeTo1.Click += (sender, args) =>
            {
                _treeListView.CollapseAll(SelectedItem);
                _treeListView.ExpandNode(SelectedItem);
            };

            tbMain.btnFullyExpandNode.Click += (sender, args) => _treeListView.ExpandAll(SelectedItem);

            // Trivia cannot be shown without tokens: clearing tokens clears trivia, and checking
            // trivia below checks tokens. After either change the filter is re-raised and the
            // graph is redrawn with the new flags.
            tbMain.chkSyntaxToken.Click += (sender, args) =>
            {
                if (tbMain.chkSyntaxToken.IsChecked == false)
                    tbMain.chkSyntaxTrivia.IsChecked = false;

                treeFilter.RaiseFilterChangedEvent();
                HandleSelectionChange();
            };

            tbMain.chkSyntaxTrivia.Click += (sender, args) =>
            {
                if (tbMain.chkSyntaxTrivia.IsChecked.GetValueOrDefault())
                    tbMain.chkSyntaxToken.IsChecked = true;

                treeFilter.RaiseFilterChangedEvent();
                HandleSelectionChange();
            };

            tbMain.btnRefresh.Click += (sender, args) =>
            {
                _refreshAction?.Invoke();
            };

            // The refresh button only makes sense when the host supplied a refresh action.
            if (_refreshAction == null)
                tbMain.btnRefresh.SetVisible(false);

            // Moves the tree focus to the parent node; the resulting selection change redraws
            // everything.
            btnGraphUp.Click += (sender, args) => _treeListView.FocusParentNode();

            // Must run after the tree list and toolbar exist, since it sets the root and selection
            // and expands the tree.
            Update(syntaxNode);

            // Ignored while the panel has no parent. The selection is saved before RefreshAll and
            // restored afterwards, and the graph is rebuilt so it picks up the new theme colours.
            ThemerX.ThemeChangedWeak += (sender, args) =>
            {
                if (Parent == null) return;

                var item = SelectedItem;

                _treeListView.RefreshAll();
                PopulateGraph();

                if (item != null)
                    _treeListView.SelectedItem = item;
            };
        }


        /// <summary>
        /// The Dump header is recomputed every time the menu opens, from the kind of wrapper
        /// selected. The build item is added only when the host supplied a generate action.
        /// </summary>
        ContextMenu GetTreeListContextMenu()
        {
            var menu = new ContextMenu();

            MenuItem miDump;

            menu.Items.Add(miDump = new MenuItem());
            menu.Opened += (sender, args) => miDump.Header = "Dump " + (SelectedItem is SyntaxTriviaWrapper ? "" :
                SelectedItem is SyntaxTokenWrapper ? "Token" : "Node");
            miDump.Click += (a, b) => DumpSelectedItem();

            if (_generateButtonAction != null)
            {
                var miGen = new MenuItem
                {
                    Header = "Build with Roslyn Methods... ",
                    Icon = WpfImages.CubeBuilderView.ToImage()
                };
                menu.Items.Add(miGen);

                miGen.Click += (sender, args) => _generateButtonAction(SelectedItem?.Raw);
            }

            return menu;
        }


        void DumpSelectedItem()
        {
            // Does nothing without a selection; the heading is the kind, a space, and the full
            // span.
            if (SelectedItem == null) return;

            if (_dumpAction == null)
                Extensions.Dump(SelectedItem.GetSyntaxObject(), SelectedItem.GetKind() + " " + SelectedItem.GetFullSpan());
            else
                _dumpAction(SelectedItem.GetSyntaxObject(), SelectedItem.GetKind() + " " + SelectedItem.GetFullSpan());
        }

        /// <summary>
        /// Node wrappers are always included. Token wrappers are included only while the token box
        /// is checked, and trivia wrappers only while the trivia box is checked; any other item is
        /// excluded.
        /// </summary>
        class TreeFilter : DataFilterBase
        {
            SyntaxVisualizerToolBar tbMain;

            public TreeFilter(SyntaxVisualizerToolBar tbMain) => this.tbMain = tbMain;

            public void RaiseFilterChangedEvent() => base.RaiseFilterChangedEvent();

            public override DataFilterResult Filter(object item, object context)
            {
                bool hide = item is SyntaxNodeWrapper
                    || (item is SyntaxTokenWrapper && tbMain.chkSyntaxToken.IsChecked.GetValueOrDefault())
                    || (item is SyntaxTriviaWrapper && tbMain.chkSyntaxTrivia.IsChecked.GetValueOrDefault());

                return hide ? DataFilterResult.Included : DataFilterResult.Excluded;
            }
        }

        /// <summary>
        /// Hovering a graph node reports that node's span to the host, and hovering empty space or
        /// leaving the control reports the selection again. A click selects only if the pointer
        /// moved less than 5 px on both axes between down and up. For example, down at (100,100)
        /// and up at (103,104) selects the node, while up at (106,100) counts as a drag and selects
        /// nothing.
        /// </summary>
        void ConfigureGraphViewer(GraphViewer viewer)
        {
            Point mouseDownPoint = default;
            viewer.LayoutEditingEnabled = false;

            viewer.ObjectUnderMouseCursorChanged += (sender, args) =>
            {
                var wrapper = args.NewObject?.DrawingObject?.UserData as SyntaxWrapper;

                if (_objectSelectedAction != null && (wrapper != null || SelectedItem != null))
                    InvokeObjectSelectedAction(wrapper ?? SelectedItem);
            };

            _graphControl.MouseLeave += (sender, args) =>
            {
                if (SelectedItem != null && _objectSelectedAction != null)
                    InvokeObjectSelectedAction(SelectedItem);
            };

            SyntaxWrapper mousePendingWrapper = null;

            viewer.MouseDown += (sender, args) =>
            {
                mouseDownPoint = Mouse.GetPosition(_graphControl);
                mousePendingWrapper = null;

                if (args.LeftButtonIsPressed)
                {
                    // A click becomes pending only with the left button, a wrapper under the
                    // cursor and a host callback present; without the callback, graph clicks never
                    // change the selection.
                    if (viewer.ObjectUnderMouseCursor?.DrawingObject?.UserData is SyntaxWrapper wrapper && _objectSelectedAction != null)
                    {
                        mousePendingWrapper = wrapper;
                    }
                }
            };

            viewer.MouseUp += (sender, args) =>
            {
                var mouseUpPoint = Mouse.GetPosition(_graphControl);

                if (mousePendingWrapper != null && Math.Abs(mouseUpPoint.X - mouseDownPoint.X) < 5 && Math.Abs(mouseUpPoint.Y - mouseDownPoint.Y) < 5)
                    _treeListView.SelectedItem = mousePendingWrapper;

                mousePendingWrapper = null;
            };
        }

        /// <summary>
        /// Returns early when the node belongs to the tree object already shown, so another node
        /// from the same tree does not re-root the view. Otherwise it builds a new wrapper tree,
        /// makes it both the root and the selection, hides refresh and expands everything.
        /// </summary>
        public void Update(dynamic node)
        {
            if (node.SyntaxTree == _syntaxTree) return;

            _syntaxTree = node.SyntaxTree;
            _syntaxNode = node;

            var root = _rootWrapper = SyntaxWrapper.Get(_languageAssembly, node);

            _treeListView.RootItem = root;
            _treeListView.SelectedItem = root;
            tbMain.btnRefresh.SetVisible(false);

            ExpandAll();
        }

        /// <summary>
        /// Redraws the graph for the selection, binds the heading colour to the selected wrapper
        /// and loads its raw node into the grid. With no selection the label is emptied, the grid
        /// is cleared and the diagnostics box is collapsed.
        /// </summary>
        void HandleSelectionChange()
        {
            PopulateGraph();

            lblNodeTypeName.Content = SelectedItem?.TypeName ?? "";
            if (SelectedItem != null)
                lblNodeTypeName.AddBinding(Label.ForegroundProperty, new Binding("ForegroundBrush") { Source = SelectedItem });

            btnGraphUp.SetVisible(SelectedItem != _rootWrapper);
            _propertyGrid.DataObject = SelectedItem?.Raw;
            panDiagnostics.Visibility = SelectedItem?.DiagnosticsVisibility ?? Visibility.Collapsed;
            txtDiagnostics.Text = SelectedItem?.GetDiagnosticString() ?? "";

            if (SelectedItem != null)
                InvokeObjectSelectedAction(SelectedItem);
        }

        /// <summary>
        /// The flag brackets the host call so that UpdateCursor calls made during it are ignored.
        /// The root sends a null span rather than its own span.
        /// </summary>
        void InvokeObjectSelectedAction(SyntaxWrapper wrapper)
        {
            _suspendCaretChange = true;
            _objectSelectedAction?.Invoke(_syntaxTree, wrapper == _rootWrapper ? null : wrapper.GetFullSpan());
            _suspendCaretChange = false;
        }

        void ExpandAll()
        {
            _treeListView.ExpandAll();
        }

        Microsoft.Msagl.Drawing.Color BackgroundColor => GetColor(ThemerX.Window);
        /// <summary>
        /// Copies only red, green and blue; alpha is dropped.
        /// </summary>
        Microsoft.Msagl.Drawing.Color GetColor(System.Windows.Media.Color c) => new Microsoft.Msagl.Drawing.Color(c.R, c.G, c.B);

        /// <summary>
        /// A new graph is built on every call, so nothing from the previous drawing remains. When
        /// there is no selection, the graph is empty.
        /// </summary>
        void PopulateGraph()
        {
            var graph = new Microsoft.Msagl.Drawing.Graph();

            graph.Attr.BackgroundColor = BackgroundColor;

            if (SelectedItem != null)
                PopulateGraph(graph, SelectedItem, tbMain.chkSyntaxToken.IsChecked.GetValueOrDefault(), tbMain.chkSyntaxTrivia.IsChecked.GetValueOrDefault());

            _graphControl.Graph = graph;
        }

        /// <summary>
        /// The depth limit comes from the wrapper. A limit of 6 or less lays the graph out left to
        /// right in child order; a deeper one keeps the default direction and adds children in
        /// reverse. For example, a limit of 4 gives left to right, while 8 gives reversed children.
        /// </summary>
        void PopulateGraph(Microsoft.Msagl.Drawing.Graph graph, SyntaxWrapper wrapper, bool includeTokens, bool includeTrivia)
        {
            int max = wrapper.GetOptimumDepthForGraph(includeTokens, includeTrivia);
            bool leftRight = max <= 6;

            if (leftRight)
                graph.Attr.LayerDirection = Microsoft.Msagl.Drawing.LayerDirection.LR;

            PopulateGraph(wrapper, 0, null, max);

            // Assigns node ids as sequential integers in pre-order and returns the last id used,
            // so the next sibling gets that plus one. For example, a root 0 with two leaf children
            // gives them ids 1 and 2. A filtered-out token or trivia returns the id it was handed,
            // so that number stays used and becomes a gap.
            int PopulateGraph(SyntaxWrapper wrapper, int id, string parent, int depth)
            {
                if (wrapper is SyntaxTokenWrapper && !includeTokens || wrapper.IsTriviaOrStructuredTrivia && !includeTrivia)
                    return id;

                var currentStr = id.ToString();

                var node = new Microsoft.Msagl.Drawing.Node(currentStr);
                node.Attr.FillColor = GetColor(wrapper.GraphNodeBackgroundColor);
                node.Attr.LineWidth = 1.5;
                node.Attr.Color = node.Label.FontColor = GetColor(wrapper.GraphNodeOutlineColor);
                node.Attr.LabelMargin = 5;
                node.UserData = wrapper;

                node.LabelText = " " + wrapper.GetGraphText() + " ";
                node.Attr.XRadius += 2.0;
                node.Attr.YRadius += 2.0;

                graph.AddNode(node);

                if (parent != null)
                {
                    var edge = graph.AddEdge(parent, currentStr);
                    edge.Attr.LineWidth = 1;
                    edge.Attr.Color = GetColor(wrapper.GetTextColor().Blend(System.Windows.Media.Color.FromRgb(150, 150, 150), 0.8));
                }

                // Once the depth budget is spent, the children collapse into one placeholder
                // labelled with the child count. This happens when there are more than three
                // children or any child is a node; up to three token or trivia children are still
                // drawn. So two tokens at depth 0 appear, but four give "4 nodes". The count
                // includes children hidden by the filters.
                if (wrapper.Children is SyntaxWrapper[] children)
                {
                    if (depth <= 0)
                    {
                        if (children.Any() && (children.Count() > 3 || !children.All(c => c is SyntaxTriviaWrapper || c is SyntaxTokenWrapper)))
                        {
                            var node2 = new Microsoft.Msagl.Drawing.Node(currentStr + "...");
                            node2.LabelText = children.Length.ToString() + " nodes";
                            node2.Attr.LabelMargin = 0;
                            graph.AddNode(node2);

                            // Setting the outline to the background colour leaves only the
                            // placeholder's label visible.
                            node2.Attr.Color = BackgroundColor;

                            var edge = graph.AddEdge(currentStr, node2.Id);
                            edge.Attr.LineWidth = 1;
                            var edgeColor = new Microsoft.Msagl.Drawing.Color(150, 150, 150);
                            edge.Attr.Color = edgeColor;
                            edge.Attr.AddStyle(Microsoft.Msagl.Drawing.Style.Rounded);

                            return id;
                        }
                    }

                    var e = leftRight ? children : children.Cast<SyntaxWrapper>().Reverse();
                    foreach (var child in e)
                    {
                        id = PopulateGraph(child, id + 1, currentStr, depth - 1);
                    }
                }

                return id;
            }
        }

        /// <summary>
        /// Ignored while the host callback is running. For a new tree object, the view is rebuilt
        /// only when the tree is short; otherwise the refresh button appears and the old tree
        /// stays. The span is then searched in the current root using the current token and trivia
        /// flags, and the item found, if any, is selected.
        /// </summary>
        internal void UpdateCursor(dynamic syntaxTree, dynamic textSpan)
        {
            if (_suspendCaretChange) return;

            if (syntaxTree != _syntaxTree)
            {
                if (syntaxTree.Length < 2000) // perf reasons
                {
                    tbMain.btnRefresh.SetVisible(false);
                    Update(syntaxTree.GetRoot());
                }
                else tbMain.btnRefresh.SetVisible(true);
            }

            SyntaxWrapper wrapperToSelect =
                _rootWrapper.FindChildWithSpan(textSpan,
                    tbMain.chkSyntaxToken.IsChecked.GetValueOrDefault(),
                    tbMain.chkSyntaxTrivia.IsChecked.GetValueOrDefault());

            if (wrapperToSelect != null)
            {
                _treeListView.SelectedItem = wrapperToSelect;
            }
        }

        /// <summary>
        /// Clears the grid's object and the host callbacks so that the panel no longer calls into
        /// the host.
        /// </summary>
        public void Dispose()
        {
            _propertyGrid.DataObject = null;
            _refreshAction = null;
            _generateButtonAction = null;
            _objectSelectedAction = null;
        }
    }
}
