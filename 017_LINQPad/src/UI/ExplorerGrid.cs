/*
 * Shows any object in an output panel, as a Windows Forms DataGridView or, for XML, JSON,
 * syntax-coloured text and StringBuilder, as a text view. Display builds an ExplorerGrid, reuses a
 * panel already showing the same object, and publishes a row count. Setting CustomDataSource turns
 * the input into _dataSourceToUse (or a bound DataTable) and infers an element type. Populate then
 * builds one column per field and property, or one row per member in detail mode, each backed by
 * getter and setter delegates kept at matching indexes. In virtual mode cells are fetched on
 * demand, link clicks open values in new grids, and edits made through a save-changes adapter are
 * recorded for rollback and saved or deleted row by row.
 */
using LINQPad.UI.ExplorerGridInternal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LINQPad.UI
{

    // DataGridView extensions
    internal class ExplorerGrid : DataGridView
    {
        /// <summary>
        /// Upper bound for the input length of string and binary editing cells. Editable grids show
        /// at most half this many bytes of a binary value, since each byte takes two hex
        /// characters.
        /// </summary>
        public const int MaxEditableLength = 60000;
        /// <summary>
        /// At or above this row count, columns get no programmatic sorting and header clicks do not
        /// sort. Above it, ResolveColumnType skips its per-row type scan.
        /// </summary>
        private const int MaxRowsToSort = 100000;
        /// <summary>
        /// Above this row count, a double-click on a column divider sizes the column from the
        /// displayed cells only.
        /// </summary>
        private const int MaxRowsToColumnSize = 50000;

        /// <summary>
        /// Entry point that shows o in an output panel. Null does nothing. XML, JSON (unless
        /// options.Raw), SyntaxColoredText and StringBuilder get text views and return early; only
        /// other objects get a grid.
        /// </summary>
        public static void Display(object o, Extensibility.DataContext.GridOptions options)
        {
            if (o == null) return;
            var panelTitle = options.PanelTitle;

            if (o is System.Xml.Linq.XContainer)
            {
                PanelManager.DisplaySyntaxColoredText(o.ToString(), SyntaxLanguageStyle.Xml, panelTitle ?? "XML");
                return;
            }
            if (!options.Raw)
            {
                var t = o.GetType();
                // The JSON types are matched by full type name, so no compile-time reference to
                // them is needed here.
                if (t.FullName == "System.Text.Json.JsonDocument")
                {
                    string text = Extensibility.DataContext.JsonHelper.FormatJsonDocument(o);
                    PanelManager.DisplaySyntaxColoredText(text, SyntaxLanguageStyle.Json, panelTitle ?? "JSON");
                    return;
                }
                if (t.FullName == "System.Text.Json.Nodes.JsonObject" || t.FullName == "System.Text.Json.Nodes.JsonArray")
                {
                    PanelManager.DisplaySyntaxColoredText(o.ToString(), SyntaxLanguageStyle.Json, panelTitle ?? "JSON");
                    return;
                }
            }

            var syntaxText = o as SyntaxColoredText;
            if (syntaxText != null)
            {
                syntaxText.DumpToNewPanel(panelTitle);
                return;
            }

            var sb = o as System.Text.StringBuilder;
            if (sb != null)
            {
                var textBox = new System.Windows.Forms.RichTextBox { Text = o.ToString(), BorderStyle = BorderStyle.None };
                textBox.Dump(panelTitle ?? "StringBuilder");
                return;
            }

            // Refreshed before the grid reads UserOptions.Instance: the invariant-number default
            // below and MaxQueryRowsForGrid in ConvertToList.
            UserOptions.Refresh();

            // Without a caller-supplied title, the title comes from ObjectToString, with line
            // breaks turned into spaces so it fits on one tab heading.
            if (string.IsNullOrEmpty(panelTitle)) panelTitle = ObjectToString(o).Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");

            int maxTitleLen = 25, maxToolTipLen = 100;
            var toolTipText = panelTitle;
            // Both cuts leave room for the ellipsis. A 40-character title becomes its first 20
            // characters plus "..." (23 in all), and a 150-character tooltip becomes its first 95
            // plus "...". The tooltip keeps the full title up to 100 characters.
            if (panelTitle.Length > maxTitleLen) panelTitle = panelTitle.Substring(0, maxTitleLen - 5) + "...";
            if (toolTipText.Length > maxToolTipLen) toolTipText = toolTipText.Substring(0, maxToolTipLen - 5) + "...";

            // Falls back to a fixed heading when the derived title is empty.
            if (string.IsNullOrEmpty(panelTitle)) panelTitle = "Explorer";

            // A panel is reused only if its heading and its grid's CustomDataSource (compared by
            // reference) both match. Dumping the same object twice therefore re-activates the old
            // panel instead of building a second grid.
            var panel = PanelManager.GetOutputPanels().FirstOrDefault(p =>
                p.Heading == panelTitle && (p.GetControl() as ExplorerGridPanel)?.Grid.CustomDataSource == o);

            if (panel != null)
            {
                panel.Activate();
                return;
            }

            // Number formatting takes the explicit option first, then the DumpOptions default,
            // then the user setting. The initializer fields are set after the constructor runs but
            // before CustomDataSource is assigned, and that assignment is what reads them.
            var grid = new ExplorerGrid(options.FormatStrings, options.UseInvariantCultureForNumbers
					?? DumpOptions.Default.UseInvariantCultureForNumbers
					?? UserOptions.Instance.UseInvariantFormatWithNumbers)
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                _membersToExclude = options.MembersToExclude ?? new string[0],
                _membersToInclude = options.MembersToInclude ?? new string[0],
                _showPrivateMembers = options.IncludePrivateMembers || DumpOptions.Default.IncludePrivateMembers,
                _autoAlphabetizeColumns = !(options.AlphabetizeMembers ?? DumpOptions.Default.AlphabetizeMembers).HasValue,
                _parent = options.Parent,
                _isDataContextType = TypeUtil.IsLikelyDataContextQueryType (o.GetType ())
            };

            // Object grids get row headers two font heights wide; DataTable grids keep the default
            // width.
            if (!(o is System.Data.DataTable)) grid.RowHeadersWidth = grid.Font.Height * 2;

            // An explicit true forces alphabetical columns. When the option is unset,
            // _autoAlphabetizeColumns lets UpdateDataSourceToUse decide from the element type.
            if ((options.AlphabetizeMembers ?? DumpOptions.Default.AlphabetizeMembers) == true)
                grid._alphabetizeColumns = true;

            // Assigning the source runs the whole load: normalisation, type inference, column
            // building and context menus. Enumeration errors surface afterwards through IsInError.
            grid.CustomDataSource = o;

            if (grid.IsInError) panelTitle += " (error)";

            var gridPanel = new ExplorerGridPanel(grid);

            // DisplayControl may return null; then no edit hook, tooltip or row count is attached.
            var outputPanel = PanelManager.DisplayControl(gridPanel, panelTitle);
            if (outputPanel == null) return;
            // Editing is offered only if Populate found editable members through the save-changes
            // adapter and the panel's EditData succeeds.
            outputPanel.EditDataRequested = () => grid.IsEditable && gridPanel.EditData();
            if (toolTipText != panelTitle) outputPanel.ToolTip = toolTipText;

            // Null for detail views and for bound sources that are neither IList nor DataTable,
            // and then no message is shown. A count of 1 gives "1 row"; any other count gives "N
            // rows".
            int? rowCount = grid.RowCountToPublish;
            if (rowCount != null)
                outputPanel.InfoMessage = rowCount + " row" + (rowCount.GetValueOrDefault() == 1 ? "" : "s");
        }

        /// <summary>
        /// Builds a short caption for a value, used for panel titles and link-cell text. Types,
        /// queryables and arrays are named without calling ToString, and anonymous types become
        /// "Anonymous". Types that don't override object.ToString show their reduced type name.
        /// Only after all these checks is the value's own ToString called, and an exception there
        /// gives null. Example: an int[3] gives "Int32[3]".
        /// </summary>
        public static string ObjectToString(object o)
        {
            var t = o?.GetType();

            // For an IQueryable that is not a LINQ Table, the IQueryable<T> lookup runs inside
            // Util.Try, so a failing lookup falls back to the caption "Query".
            return
                o == null ? null :

                o is Type ? "(" + ((Type)o).Name + ")" :  // Avoid potentially expensive ToString implementation

                o is IQueryable ?
                    (t.IsGenericType && t.GetGenericTypeDefinition().FullName == "System.Data.Linq.Table`1"
                        ? StringUtil.GetPluralName(GetTypeName(t.GetGenericArguments()[0]))
                        : (Util.Try(() => t.GetInterface("System.Linq.IQueryable`1"), (Type)null) is Type queryableIntf)
                            ? "IQueryable<" + GetTypeName(queryableIntf.GetGenericArguments()[0]) + ">"
                            : "Query")
                :

                t.IsArray && o is ICollection
                    ? GetTypeName(t).Replace("[]", "[" + ((ICollection)o).Count + "]")
                : t.IsArray ? GetTypeName(t)
                :

                TypeUtil.IsAnonymous(t)
                    ? "Anonymous"

                    // Avoid potentially expensive ToString implementation in static method:
                    : AvoidToString(t) ? GetTypeName(t)

                    : (!t.IsPrimitive && Type.GetTypeCode(t) == TypeCode.Object &&
                        t.GetMethod("ToString", Type.EmptyTypes) is MethodInfo toStringMethod
                        && toStringMethod.DeclaringType == typeof(object))
                            ? ((t = ReduceType(t, true)).IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                                ? "IEnumerable<" + GetTypeName(t.GetGenericArguments()[0]) + ">"
                                : GetTypeName(t))
                            : SafeToString(o);
        }

        /// <summary>
        /// Returns null instead of throwing when a value's ToString fails, so a faulty override
        /// cannot break a panel title or cell text.
        /// </summary>
        static string SafeToString(object o)
        {
            try
            {
                return o.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True for types the interop entity check flags. For these, ObjectToString and
        /// OnCellFormatting show the reduced type name instead of calling ToString.
        /// </summary>
        static bool AvoidToString(Type t)
        {
            return LINQPad.Interop.NHibernateHelper.IsNHibernateEntity(t);
        }

        /// <summary>
        /// Builds a short display name. Arrays keep a "[]" suffix, generic arity after the backtick
        /// is dropped, and the compiler name prefixes are removed. So List`1 becomes "List" and
        /// int[] becomes "Int32[]".
        /// </summary>
        static string GetTypeName(Type t)
        {
            string suffix = "";
            if (t.IsArray)
            {
                suffix = "[]";
                t = t.GetElementType();
            }

            if (TypeUtil.IsAnonymous(t)) return "Anonymous" + suffix;

            string name = t.Name.Replace("<>f__", "").Replace("VB$", "");
            if (name.Contains('`')) name = name.Substring(0, name.IndexOf('`'));
            return name + suffix;
        }

        /// <summary>
        /// Fore colour of null cells. OnCellFormatting sets it, and OnEditingControlShowing
        /// compares against it so the editor doesn't show text in the null colour.
        /// </summary>
        internal static Color NullColor
        {
            get
            {
                return Themer.IsDark ? Color.FromArgb(100, 230, 110) : Color.FromArgb(80, 192, 100);
            }
        }

        /// <summary>
        /// Shared fonts. GridFont.Height is the unit for most width and height calculations in this
        /// class.
        /// </summary>
        internal static Font GridFont = new("Verdana", 8.5f);

        internal static Font GridItalicFont = new("Verdana", 8.5f, FontStyle.Italic);
        internal static Font HeadingFont = new("Tahoma", 8.5f);

        private static StringFormat _centerStringFormat =
            new StringFormat(StringFormat.GenericDefault) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

        /// <summary>
        /// Collection bookkeeping properties that are left out when the element type is itself
        /// enumerable, so a grid of lists doesn't show Rank or SyncRoot columns.
        /// </summary>
        private static string[] ListPropsToExclude =
            "IsFixedSize IsReadOnly IsSynchronized LongLength Rank SyncRoot".Split();

        DumpFormatStrings _formatStrings;
        bool _useInvariantCultureForNumbers;
        /// <summary>
        /// _customDataSource is what the caller passed, or a DataTable built from dynamic rows, or
        /// the exception after a failed enumeration. _dataSourceToUse is the row list that
        /// virtual-mode cells read from; it is empty when the grid is data-bound.
        /// </summary>
        object _customDataSource;
        IList _dataSourceToUse;
        UserOptions _userOptions = UserOptions.Instance;

        ContextMenuStrip _cellContextMenu, _headerContextMenu;
        Extensibility.DataContext.SaveChangesAdapter _saveChangesAdapter;
        /// <summary>
        /// Lazy link columns the user expanded from the header menu; their cells show real values
        /// instead of the column name. Populate clears the set.
        /// </summary>
        HashSet<DataGridViewColumn> _expandedColumns = new HashSet<DataGridViewColumn>();

        string[] _membersToExclude;
        string[] _membersToInclude;
        Type _elementType;
        bool _isEF;
        bool _suppressParseErrors;
        bool _showPrivateMembers;
        /// <summary>
        /// Static, so the last alphabetise choice made through a context menu carries over to grids
        /// created later.
        /// </summary>
        static bool _lastAlphabetizeColumns;
        bool _autoAlphabetizeColumns;
        bool _alphabetizeColumns;

        bool _isDataContextType;

        object _parent;

        /// <summary>
        /// These lists run parallel to the columns (or to the rows in detail mode): index i reads
        /// or writes member i of a row item. Cell getters take a row index. Object getters take the
        /// item itself and are used for sorting; detail mode adds none.
        /// </summary>
        List<Func<int, object>> _cellValueGetters;
        List<Action<int, object>> _cellValueSetters;
        List<Func<object, object>> _objectValueGetters;

        /// <summary>
        /// _colWidthDirty asks a later paint to auto-size the columns. _isBound marks a data-bound,
        /// non-virtual grid. _isAsync means rows are still arriving from an async stream.
        /// _autoSizingColumns lets OnColumnWidthChanged ignore width changes made by ResizeColumns.
        /// </summary>
        bool _colWidthDirty;
        bool _isBound;
        bool _isAsync;
        bool _autoSizingColumns;

        /// <summary>
        /// Assigned by the owning panel. The edit, dirty-state and data-error handlers call it
        /// directly, so it must be set before any of these can fire.
        /// </summary>
        public ExplorerGridPanel GridPanel;

        /// <summary>
        /// Only sets up appearance and defaults; the grid stays empty until CustomDataSource is
        /// assigned. The alphabetise state starts from the last choice made in any grid.
        /// </summary>
        public ExplorerGrid(DumpFormatStrings formatStrings, bool useInvariantCultureForNumbers)
        {
            _alphabetizeColumns = _lastAlphabetizeColumns;

            _formatStrings = formatStrings ?? DumpOptions.Default.FormatStrings;
            _useInvariantCultureForNumbers = useInvariantCultureForNumbers;

            // Virtual mode is the default, and cell values come from OnCellValueNeeded; Populate
            // turns it off only for data-bound sources. The grid starts read-only and becomes
            // editable only when ReadOnly is cleared from outside.
            VirtualMode = DoubleBuffered = true;
            ReadOnly = true;
            AllowUserToAddRows = AllowUserToDeleteRows = false;

            Font = GridFont;
            ColumnHeadersDefaultCellStyle.Font = RowHeadersDefaultCellStyle.Font = HeadingFont;

            // So that folks with Vista High Contrast themes can see the defining outline when a cell is selected:
            DefaultCellStyle.SelectionBackColor = Themer.IsDark ? Color.FromArgb(30, 60, 110) : Color.FromArgb(227, 230, 250);
            DefaultCellStyle.SelectionForeColor = Themer.IsDark ? Color.White : Color.Black;
            // Null cells display the text "null". GetExportedContent blanks this text for the
            // duration of an export, so exported nulls are empty.
            DefaultCellStyle.NullValue = "null";

            // Forced-dark mode gives the headers explicit theme colours. EnableHeadersVisualStyles
            // must be off for those colours to take effect.
            if (Themer.IsForcedDark)
            {
                DefaultCellStyle.ForeColor = Themer.WindowText;
                DefaultCellStyle.BackColor = Themer.Window;
                EnableHeadersVisualStyles = false;
                RowHeadersDefaultCellStyle.BackColor = ColumnHeadersDefaultCellStyle.BackColor = Themer.GridHeader;
                RowHeadersDefaultCellStyle.ForeColor = ColumnHeadersDefaultCellStyle.ForeColor = Themer.GridHeaderText;
                ColumnHeadersBorderStyle = RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
                BackgroundColor = Color.FromArgb(50, 50, 50);
            }

            AllowUserToOrderColumns = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
        }

        bool _isDetail;

        public bool IsDetail
        {
            get
            {
                return _isDetail;
            }
        }

        /// <summary>
        /// True while an edited cell is uncommitted, and also while a row edit is pending in
        /// _rowBeingEdited after the cell itself was committed.
        /// </summary>
        public bool IsCurrentRowDirtyForReal
        {
            get
            {
                return IsCurrentCellDirty || _rowBeingEdited >= 0;
            }
        }

        /// <summary>
        /// Detaches every DumpContainer handler first, so content changes no longer reach this
        /// grid. The context menus are disposed after the base control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            ClearDumpContainers();
            base.Dispose(disposing);

            _cellContextMenu?.Dispose();
            _headerContextMenu?.Dispose();
            _cellContextMenu = _headerContextMenu = null;
        }

        /// <summary>
        /// Each value is an unsubscribe action created in GetRealValue. Running them all and
        /// clearing the map removes every ContentChanged handler this grid added.
        /// </summary>
        private void ClearDumpContainers()
        {
            foreach (var x in _dumpContainers.Values) x();
            _dumpContainers.Clear();
        }

        /// <summary>
        /// Setting this reloads everything through UpdateDataSourceToUse, including resetting the
        /// sort state and rebuilding the columns.
        /// </summary>
        public object CustomDataSource
        {
            get { return _customDataSource; }
            set
            {
                _customDataSource = value;
                UpdateDataSourceToUse();
            }
        }

        public bool IsInError { get; private set; }

        public bool IsEditable { get; private set; }

        /// <summary>
        /// Row count shown in the panel's info message.
        /// </summary>
        public int? RowCountToPublish
        {
            get
            {
                if (_isDetail || _dataSourceToUse == null)
                    return null;

                if (_isBound)
                    return
                        this.DataSource is IList ? ((IList)this.DataSource).Count
                        : this.DataSource is System.Data.DataTable ? ((System.Data.DataTable)this.DataSource).Rows.Count
                        : default(int?);

                return _dataSourceToUse.Count;
            }
        }

        /// <summary>
        /// Turns the raw source into _dataSourceToUse and sets the mode flags, then infers
        /// _elementType, applies ToDump, builds the menus and calls Populate. The cases, in order:
        /// null gives no rows; LINQ Binary becomes its bytes; DataTable and non-empty
        /// DataRowCollection are bound; name/value collections become key/value pairs; single-rank
        /// lists are used directly; other enumerables are copied; async streams start empty and
        /// fill later. Any other object becomes a one-item detail view.
        /// </summary>
        private void UpdateDataSourceToUse()
        {
            // The sort state refers to the old list, so it is reset together with the binding
            // flag.
            _isBound = false;
            _lastColumnSortIndex = -1;
            _lastDescending = false;

            if (_customDataSource == null)
                _dataSourceToUse = new object[0];
            else if (_customDataSource.GetType ().FullName == "System.Data.Linq.Binary")
                _dataSourceToUse = ((IList)((dynamic)_customDataSource).ToArray());
            else if (_customDataSource is System.Data.DataTable ||
                (_customDataSource is System.Data.DataRowCollection && ((System.Data.DataRowCollection)_customDataSource).Count > 0))
            {
                // Bound sources keep an empty row list; Populate sets DataSource and the table
                // supplies the rows. An empty DataRowCollection is not bound here and falls
                // through to the enumerable branch.
                _dataSourceToUse = new object[0];
                _isBound = true;
            }
            else if (_customDataSource is System.Collections.Specialized.NameValueCollection)
            {
                // A key with two or more values keeps the whole string array; otherwise the first
                // value is stored. Example: key "a" with values "1" and "2" gives ("a",
                // ["1","2"]).
                var nvc = (System.Collections.Specialized.NameValueCollection)_customDataSource;
                _dataSourceToUse = new List<KeyValuePair<string, object>>();
                for (int i = 0; i < nvc.Count; i++)
                {
                    var vals = nvc.GetValues(i);
                    _dataSourceToUse.Add(
                        new KeyValuePair<string, object>(nvc.GetKey(i), vals.Length >= 2 ? vals : vals.FirstOrDefault()));
                }
            }
            else if (_customDataSource is System.Collections.Specialized.NameObjectCollectionBase)
            {
                // NameObjectCollectionBase exposes its entries only through the protected
                // BaseGetKey and BaseGet, so both are invoked by reflection for each index.
                var col = (System.Collections.Specialized.NameObjectCollectionBase)_customDataSource;

                _dataSourceToUse = new List<KeyValuePair<string, object>>();
                for (int i = 0; i < col.Count; i++)
                {
                    _dataSourceToUse.Add(
                        new KeyValuePair<string, object>(
                            SampleNameObjectCollectionBase.BaseGetKeyMethod.Invoke(col, new object[] { i }) as string,
                            SampleNameObjectCollectionBase.BaseGetMethod.Invoke(col, new object[] { i })));
                }
            }
            else if (_customDataSource is IList list &&
                (!_customDataSource.GetType().IsArray || _customDataSource.GetType().GetArrayRank() <= 1) &&	// byte[,] (ID565)
                (!(list.Count > 0 && list[0] is LINQPad.ObjectGraph.ISingleMetaGraphNodeGen && !(list[0] is DumpContainer)) ||
                    list[0] is LINQPad.ObjectGraph.Highlight))
                _dataSourceToUse = list;
            else if (_customDataSource is IEnumerable)
            {
                // Enumerables reach here when they are not lists, when they are multi-dimensional
                // arrays (enumerated flat), or when they are lists whose first item is a wrapping
                // graph node other than DumpContainer or Highlight. ConvertToList copies them into
                // a DecoratedList, which unwraps such nodes.
                try
                {
                    _dataSourceToUse = ConvertToList ((IEnumerable)_customDataSource);
                }
                catch (Exception ex)
                {
                    // A failing enumeration is not rethrown. It is reported to the server, and the
                    // exception itself becomes the single detail-mode item; IsInError makes
                    // Display append " (error)" to the title.
                    ReportError (ex);
                    _dataSourceToUse = new object[] { _customDataSource = ex };
                    _isDetail = true;
                    IsInError = true;
                }
            }
            else
            {
                // Async streams are detected by interface name. The list starts as an empty
                // List<T> of the stream's element type, and SubscribeToAsyncEnumerable fills it
                // after Populate has built the columns.
                var intf = _customDataSource.GetType ().GetInterface("System.Collections.Generic.IAsyncEnumerable`1");

                if (intf != null)
                {
                    _elementType = intf.GenericTypeArguments [0];
                    _dataSourceToUse = (IList)Activator.CreateInstance (typeof(List<>).MakeGenericType (_elementType));
                    _isAsync = true;
                }
                else
                {
                    // A single non-enumerable object becomes a one-item list shown in detail mode:
                    // one row per member instead of one column per member.
                    _dataSourceToUse = new object[] { _customDataSource };
                    _isDetail = true;
                }
            }

            // Expando and dynamic-record rows become a bound DataTable here, before the element
            // type is inferred.
            ProcessExpandoObjects();

            // A wrapper-node element type says nothing about the columns, so the common type of
            // the wrapped contents is scanned instead.
            if (typeof(LINQPad.ObjectGraph.ISingleMetaGraphNodeGen).IsAssignableFrom(_elementType))
                _elementType = GetCommonElementTypeFromList(typeof(object), out _isEF);

            // Inferred only when nothing above has set the type; the async branch and the node
            // case set it themselves.
            _elementType = _elementType ?? GetElementType(_customDataSource, out _isEF);

            // If the element type has a parameterless ToDump method, public or not, every item is
            // replaced by ToDump's result. The element type is then inferred again from the
            // projected items. An exception during projection leaves the original items in place.
            var toDumpMethod = _elementType.GetMethod("ToDump", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, Type.EmptyTypes, null);

            if (toDumpMethod != null)
            {
                try
                {
                    _dataSourceToUse = _dataSourceToUse.OfType<object>()
                                                                      .Select(x => toDumpMethod.Invoke(x, null))
                                                                      .ToList();
                    ProcessExpandoObjects();
                    _elementType = GetElementType(_dataSourceToUse, out _isEF);
                }
                catch
                {
                }
            }

            // Auto-alphabetising can only turn alphabetical order on; a true value set earlier is
            // kept.
            if (_autoAlphabetizeColumns) _alphabetizeColumns |= TypeUtil.ShouldAlphabetizeMembers(_elementType, false);

            // The header menu's items depend on _isBound, final here; Populate hands it to the columns.
            _headerContextMenu = CreateColumnHeaderContextMenu();

            Populate();

            // On a first load, the columns built by Populate got a null cell menu from
            // CreateColumn, so right-clicks on them fall back to this grid-level menu.
            _cellContextMenu = ContextMenuStrip = CreateCellContextMenu();

            // Started last, so the columns exist before async rows begin to arrive.
            if (_isAsync)
                SubscribeToAsyncEnumerable ();
        }

        /// <summary>
        /// Runs as an async void loop that pulls the stream in batches, appends each batch to the
        /// list and raises RowCount. It stops when the stream ends or the grid is disposed. When a
        /// batch reveals a concrete item type for a stream typed as object, _elementType is
        /// replaced and Populate rebuilds the columns. The enumerator is obtained through dynamic
        /// casts on an uncapsulated view of the source.
        /// </summary>
        private async void SubscribeToAsyncEnumerable ()
        {
            dynamic rator = ((dynamic)LINQPad.Uncapsulator.Extensions.Uncapsulate<object>(_customDataSource, false, false))
                .CastTo("IAsyncEnumerable`1").GetAsyncEnumerator().CastTo("IAsyncEnumerator`1");
            IAsyncDisposable toDispose = rator;

            try
            {
                while (true)
                {
                    var batch = await (Task<(ArrayList, bool, Type)>)GetMoreItems (rator);
                    if (IsDisposed) return;

                    var newItems = batch.Item1;
                    bool moreItems = batch.Item2;
                    Type refreshedElementType = batch.Item3;

                    // Column widths are re-fitted only while the grid has fewer than 50 rows and
                    // the user has not clicked a header or resized a column, so manual widths are
                    // not overwritten.
                    if (newItems.Count > 0 && RowCount < 50 && ! _columnHeaderClicked) _colWidthDirty = true;
                    foreach (var item in newItems) _dataSourceToUse.Add (item);
                    // Raising RowCount makes the virtual-mode grid request cells for the new rows.
                    if (newItems.Count > 0) RowCount = _dataSourceToUse.Count;

                    if (refreshedElementType != null)
                    {
                        _elementType = refreshedElementType;
                        Populate();
                    }

                    if (!moreItems) break;
                }
            }
            finally
            {
                toDispose.DisposeAsync ().GetAwaiter ();
            }
        }

        /// <summary>
        /// Collects items for about 100 ms per batch and returns (items, more, newType). more is
        /// false once MoveNextAsync reports the end. newType is set as soon as an item has a
        /// concrete type while the element type is still object, and this ends the batch early so
        /// the columns can be rebuilt. Example: a stream typed object whose first item is a string
        /// returns after that item with typeof(string).
        /// </summary>
        private async Task<(ArrayList, bool, Type)> GetMoreItems (dynamic rator)
        {
            var newItems = new ArrayList();
            var sw = Stopwatch.StartNew ();

            while (sw.ElapsedMilliseconds < 100)
            {
                ValueTask<bool> moveNextTask = rator.MoveNextAsync ();
                var hasMore = await ExtensionsCore.CAF (moveNextTask);
                if (! hasMore) return (newItems, false, null);

                object item = rator.Current.ToObject();
                newItems.Add (item);
                if (_elementType == typeof(object) && item != null && item.GetType () != typeof(object))
                    return (newItems, true, item.GetType ());
            }

            return (newItems, true, null);
        }

        /// <summary>
        /// If the first item is an ExpandoObject or a DynamicDataRecord, all rows are copied into a
        /// new DataTable and the grid switches to bound mode. Columns come from the first item
        /// only, so members it lacks are dropped. A key missing from a later expando becomes null,
        /// and in the dynamic-record case the switch skips rows of any other type.
        /// </summary>
        void ProcessExpandoObjects()
        {
            object first = _dataSourceToUse.OfType<object>().FirstOrDefault();

            if (first is System.Dynamic.ExpandoObject)
            {
                var newTable = new System.Data.DataTable();
                foreach (var kvp in (IDictionary<string, object>)first)
                    newTable.Columns.Add(kvp.Key);

                foreach (IDictionary<string, object> row in _dataSourceToUse)
                    newTable.Rows.Add(newTable.Columns.Cast<System.Data.DataColumn>().Select(c => row.GetValueOrDefault(c.ColumnName)).ToArray());

                // The DataTable becomes the custom source, so Populate binds it directly and
                // _dataSourceToUse stays empty.
                _customDataSource = newTable;
                _dataSourceToUse = new object[0];
                _isBound = true;
                _isDetail = false;
            }
            else if (first is LINQPad.Data.DynamicDataRecord ddr)
            {
                var newTable = new System.Data.DataTable();
                foreach (var name in ddr.GetDynamicMemberNames())
                    newTable.Columns.Add(name);

                foreach (var row in _dataSourceToUse)
                    switch (row)
                    {
                        case LINQPad.Data.DynamicDataRecord ddr2:
                            newTable.Rows.Add(newTable.Columns.Cast<System.Data.DataColumn>().Select(c => ddr2.GetDataRow()[c.ColumnName]).ToArray());
                            break;
                    }

                _customDataSource = newTable;
                _dataSourceToUse = new object[0];
                _isBound = true;
                _isDetail = false;
            }
        }

        /// <summary>
        /// Copies an enumerable into a DecoratedList, stopping at the MaxQueryRowsForGrid limit (no
        /// limit when unset). With a limit of 3, three items are added and the fourth MoveNext
        /// leads to the cancel and break, so one extra item is fetched but not kept. On hitting the
        /// limit, or on any exception, the backing SQL command is cancelled and exceptions are
        /// rethrown. The enumerator is disposed in every case, and disposal errors are ignored.
        /// </summary>
        IList ConvertToList(IEnumerable source)
        {
            var decoratedList = new DecoratedList();

            int maxLeft = _userOptions.MaxQueryRowsForGrid ?? int.MaxValue;
            var enumerator = source.GetEnumerator();

            try
            {
                while (enumerator.MoveNext())
                {
                    if (maxLeft-- == 0)
                    {
                        Data.SqlUtil.CancelBackingSqlCommand(enumerator);
                        break;
                    }
                    decoratedList.Add(enumerator.Current);
                }
            }
            catch
            {
                Data.SqlUtil.CancelBackingSqlCommand(enumerator);
                throw;
            }
            finally
            {
                if (enumerator is IDisposable d)
                {
                    try { d.Dispose(); }
                    catch { }
                }
            }

            return decoratedList;
        }

        /// <summary>
        /// Derives from NameObjectCollectionBase only to hold cached MethodInfos for its protected
        /// BaseGet(int) and BaseGetKey(int). UpdateDataSourceToUse invokes them on arbitrary
        /// instances.
        /// </summary>
        class SampleNameObjectCollectionBase : System.Collections.Specialized.NameObjectCollectionBase
        {
            public static readonly MethodInfo BaseGetMethod = typeof(System.Collections.Specialized.NameObjectCollectionBase).GetMethod(
                "BaseGet", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);

            public static readonly MethodInfo BaseGetKeyMethod = typeof(System.Collections.Specialized.NameObjectCollectionBase).GetMethod(
                "BaseGetKey", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);
        }

        /// <summary>
        /// Collection that unwraps single-content graph nodes as items are added, storing
        /// GetContent() instead. DumpContainer and Highlight are kept whole, so GetRealValue and
        /// GetRowItem can still react to them.
        /// </summary>
        class DecoratedList : System.Collections.ObjectModel.Collection<object>
        {
            Dictionary<object, Color> _rowColors = new Dictionary<object, Color>();

            protected override void InsertItem(int index, object item)
            {
                object insert;
                var isn = item as LINQPad.ObjectGraph.ISingleMetaGraphNodeGen;
                if (isn != null && !(isn is DumpContainer) && !(isn is LINQPad.ObjectGraph.Highlight))
                    insert = isn.GetContent();
                else
                    insert = item;

                base.InsertItem(index, insert);
            }
        }

        /// <summary>
        /// Best-effort reporting: nothing happens without a current server, and a failure while
        /// posting is swallowed so the caller's own handling continues.
        /// </summary>
        private void ReportError(Exception ex)
        {
            var server = ExecutionModel.Server.CurrentServer;
            if (server != null)
            {
                try
                {
                    server.PostError(ex, false);
                }
                catch { }
            }
        }

        // Populate List
        //
        public void Populate()
        {
            // Rebuilds all rows, columns and delegate lists from the current state. It runs on
            // load, when async rows reveal a new type, and when the alphabetise or private-member
            // items are toggled. Bound sources just set DataSource and return. Otherwise
            // editability is decided, then columns (or detail rows) are built from the members,
            // with a single value column as a fallback.
            Rows.Clear();
            Columns.Clear();

            IsEditable = false;

            _expandedColumns.Clear();
            _cellValueGetters = new List<Func<int, object>>();
            _cellValueSetters = new List<Action<int, object>>();
            _objectValueGetters = new List<Func<object, object>>();

            // Handlers from the previous population are detached before the new cells subscribe
            // again through GetRealValue.
            ClearDumpContainers();

            // Only detail views, with one row per member, allow manual row resizing at first.
            // OnCellBeginEdit and AutoAdjustRowHeight enable it during multiline edits.
            AllowUserToResizeRows = _isDetail;

            if (_isBound)
            {
                VirtualMode = false;
                SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
                // A non-empty DataRowCollection is shown by binding the owning table of its first
                // row.
                if (_customDataSource is System.Data.DataRowCollection && ((System.Data.DataRowCollection)_customDataSource).Count > 0)
                    DataSource = ((System.Data.DataRowCollection)_customDataSource)[0].Table;
                else
                    DataSource = _customDataSource;
                // Bound grids return here, so member columns, the editing adapter and programmatic
                // sorting never apply to them; OnColumnAdded adjusts the columns the binding
                // generates.
                _colWidthDirty = true;
                return;
            }

            DataSource = null;

            VirtualMode = true;

            string[] editableFields = new string[0];
            int?[] maxFieldLengths = new int?[0];

            // If ?.Driver == null, we're running a stack-bound LINQ query
            if (LINQPad.ExecutionModel.Server.CurrentServer?.DataContextDriver != null && Util.CurrentDataContext != null)
                _saveChangesAdapter = LINQPad.ExecutionModel.Server.CurrentServer.DataContextDriver?.CreateSaveChangesAdapter(
                    _elementType, _customDataSource,
                    _dataSourceToUse.Count > 0 ? _dataSourceToUse[0] : null, _parent);

            // The adapter is kept only if it reports at least one editable member. Its max-length
            // array is indexed in step with the editable member names.
            if (_saveChangesAdapter != null)
            {
                editableFields = _saveChangesAdapter.GetEditableMembers();
                if (editableFields.Length == 0)
                    _saveChangesAdapter = null;
                else
                {
                    IsEditable = true;
                    maxFieldLengths = _saveChangesAdapter.GetEditableMemberMaxInputLengths();
                }
            }

            // An empty list with no adapter and no pending async rows stops here with no columns.
            // With an adapter or an async stream, columns are still built so rows can be added or
            // can arrive.
            if (_dataSourceToUse.Count == 0)
            {
                UpdateLoadOption();
                if (_saveChangesAdapter == null && !_isAsync)
                    return; // an empty 2D grid will scroll both horizontally and vertically - this looks weird.
            }

            // Enumerable element types other than string count as nested collections. They get an
            // extra "Items" column showing each item itself, and their collection bookkeeping
            // properties are hidden.
            bool enumerableOfEnumerable = _elementType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(_elementType);

            // Detail Viewer
            // ------------------------------
            if (_isDetail)
            {
                // Detail mode uses one headerless column, and each member becomes a row whose
                // header shows the member name.
                AllowUserToAddRows = AllowUserToDeleteRows = ColumnHeadersVisible = false;

                // Columns
                Columns.Add(new DataGridViewColumn() { CellTemplate = new DataGridViewTextBoxCell() });

                // Rows
                RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
            }


            // Members become columns unless the element type is atomic, Uri, Hyperlinq or
            // DumpContainer. An explicit include list forces member columns even for those types.
            if (_membersToInclude.Any() || !(IsAtomic(_elementType) ||
                _elementType == typeof(Uri) || _elementType == typeof(Hyperlinq) || _elementType == typeof(DumpContainer)))
                PopulateFromFieldsAndProps(_elementType, enumerableOfEnumerable, editableFields, maxFieldLengths);

            // Fallback: when no member column was produced, or when the items are nested
            // collections, a column (or detail row) at index 0 shows the item itself. Its getter
            // is inserted at index 0 as well, so delegate indexes stay aligned with the columns.
            if (_cellValueGetters.Count == 0 | enumerableOfEnumerable)
            {
                string heading = enumerableOfEnumerable ? "Items" : "Value";
                _cellValueGetters.Insert(0, row => _dataSourceToUse[row]);
                if (!_isDetail) _objectValueGetters.Insert(0, row => row);
                if (_isDetail)
                {
                    var row = CreateRow(_elementType, null, heading, false, false);
                    Rows.Insert(0, row);
                }
                else
                {
                    var col = CreateColumn(_elementType, null, false, false);
                    col.HeaderText = heading;
                    Columns.Insert(0, col);
                }
            }

            // Detail mode has added its rows directly. List mode sets RowCount, and the virtual
            // grid then asks for cells on demand.
            if (!_isDetail) RowCount = _dataSourceToUse.Count;
            _colWidthDirty = true;
            // ApplyUserDecoratedColors defaults to a no-op delegate; it runs after each rebuild
            // and each sort.
            ApplyUserDecoratedColors();
        }

        /// <summary>
        /// Uses the instance's private-members setting; the overload below takes it as a parameter.
        /// </summary>
        private void PopulateFromFieldsAndProps(Type elementType, bool enumerableOfEnumerable, string[] editableFields, int?[] maxFieldLengths)
        {
            PopulateFromFieldsAndProps(_showPrivateMembers, elementType, enumerableOfEnumerable, editableFields, maxFieldLengths);
        }

        /// <summary>
        /// A non-empty include list decides alone, overriding both visibility and the exclude list.
        /// Otherwise non-public members need allowNonPublic, and excluded names are dropped.
        /// </summary>
        private bool ShouldInclude(string name, bool allowNonPublic, bool memberIsPublic)
        {
            if (_membersToInclude.Length != 0)
                return _membersToInclude.Contains(name);

            if (!allowNonPublic && !memberIsPublic)
                return false;

            return !_membersToExclude.Contains(name);
        }

        /// <summary>
        /// Position in the include list, or int.MaxValue for members not listed, so those sort
        /// after the listed ones.
        /// </summary>
        private int GetMemberOrderIndex(string name)
        {
            int pos = _membersToInclude.IndexOf(name);
            return pos == -1 ? int.MaxValue : pos;
        }

        /// <summary>
        /// Ordering key: the upper-cased name when alphabetising (never for data-context query
        /// types), otherwise the include-list position. Callers break ties by metadata token.
        /// </summary>
        private object GetSortKey(string name)
        {
            return (_alphabetizeColumns && !_isDataContextType) ? name.ToUpper() : GetMemberOrderIndex(name);
        }

        /// <summary>
        /// For a virtual property overridden by a type in a dynamic assembly, returns the base
        /// property's token, so proxy subclasses order their columns like the base type. Otherwise
        /// returns the property's own token.
        /// </summary>
        private int GetMetadataToken(System.Reflection.PropertyInfo p)
        {
            if (p.DeclaringType.Assembly.IsDynamic && p.GetGetMethod()?.IsVirtual == true &&
                p.DeclaringType.BaseType != null)
            {
                var baseProp = p.DeclaringType.BaseType.GetProperty(p.Name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (baseProp != null) return baseProp.MetadataToken;
            }

            return p.MetadataToken;
        }

        /// <summary>
        /// Fields come first, then readable non-indexed properties, each sorted by GetSortKey and
        /// metadata token. Each member adds a getter, a setter, an object getter outside detail
        /// mode, and a matching column or detail row. This keeps every delegate index equal to its
        /// column index.
        /// </summary>
        private void PopulateFromFieldsAndProps(bool nonPublic, Type elementType, bool enumerableOfEnumerable, string[] editableFields, int?[] maxFieldLengths)
        {
            // Fields
            // ------
            foreach (System.Reflection.FieldInfo f in elementType.GetFields(
                 System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                 System.Reflection.BindingFlags.Instance)
                	.OrderBy(f => GetSortKey(f.Name)).ThenBy(f => f.MetadataToken))
                if (ShouldInclude(f.Name, nonPublic, f.IsPublic))
                {
                    var localFld = f;

                    // Getters return null for rows at or past the end of the list, such as the
                    // new-row placeholder. Reads go through GetRowItem with highlight colouring;
                    // writes go through it without.
                    var getter = new Func<int, object>(row => row < _dataSourceToUse.Count ? localFld.GetValue(GetRowItem(row, true)) : null);
                    var setter = new Action<int, object>((row, value) => localFld.SetValue(GetRowItem(row, false), value));

                    _cellValueGetters.Add(getter);
                    _cellValueSetters.Add(setter);
                    if (!_isDetail) _objectValueGetters.Add(TypeUtil.GenDynamicField(f));

                    // A member is editable only if the adapter listed it. Its max input length
                    // comes from the same index in maxFieldLengths.
                    int editableIndex = Array.IndexOf(editableFields, f.Name);
                    int? maxLength = editableIndex == -1 || maxFieldLengths == null ? default(int?) : maxFieldLengths[editableIndex];

                    if (_isDetail)
                    {
                        var row = CreateRow(localFld.FieldType, maxLength, localFld.Name, !f.IsPublic, false);
                        row.ReadOnly = editableIndex == -1;
                        Rows.Add(row);
                    }
                    else
                    {
                        // For object-typed members, ResolveColumnType samples the actual values,
                        // so a member holding only strings gets a text column instead of a link
                        // column.
                        var col = CreateColumn(ResolveColumnType(localFld.FieldType, getter), maxLength, !f.IsPublic, false);
                        col.HeaderText = localFld.Name;
                        col.ReadOnly = editableIndex == -1;
                        Columns.Add(col);
                    }
                }

            // Properties
            // ----------
            foreach (System.Reflection.PropertyInfo p in
                from p in elementType.GetProperties
                    (System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) where p.GetGetMethod() != null
             orderby GetSortKey(p.Name), GetMetadataToken(p)
                select p)
                if (!p.IsSpecialName && p.GetIndexParameters().Length == 0 && p.CanRead && !(enumerableOfEnumerable && Array.IndexOf(ListPropsToExclude, p.Name) >= 0) &&
                        p.Name != "LazyLoader" && p.Name != "QueryCancelToken" && ShouldInclude(p.Name, nonPublic, p.GetGetMethod().IsPublic))
                {
                    // Properties are skipped when they are special-name or indexed, when they are
                    // bookkeeping properties of a nested collection, when they are named
                    // LazyLoader or QueryCancelToken, or when ShouldInclude rejects them based on
                    // their getter's visibility.
                    var localProp = p;

                    // GetProp returns null for a null item and turns getter exceptions into null,
                    // or into the exception itself in detail mode.
                    var getter = new Func<int, object>(row => row < _dataSourceToUse.Count ? GetProp(localProp, GetRowItem(row, true)) : null);
                    var setter = new Action<int, object>((row, value) => { localProp.SetValue(GetRowItem(row, false), value, null); });

                    _cellValueGetters.Add(getter);
                    _cellValueSetters.Add(setter);
                    if (!_isDetail) _objectValueGetters.Add(TypeUtil.GenDynamicProp(localProp));

                    int editableIndex = Array.IndexOf(editableFields, localProp.Name);
                    int? maxLength = editableIndex == -1 || maxFieldLengths == null ? default(int?) : maxFieldLengths[editableIndex];

                    System.Reflection.MethodInfo mi = p.GetGetMethod();
                    // Properties whose reads may do more than a field load get lazy link cells.
                    // These show only the member name until the cell is clicked or the column
                    // expanded.
                    bool lazy = !AllowEagerProp(elementType, p);

                    if (_isDetail)
                    {
                        var row = CreateRow(localProp.PropertyType, maxLength, localProp.Name, !mi.IsPublic, lazy);
                        row.ReadOnly = editableIndex == -1;
                        Rows.Add(row);
                    }
                    else
                    {
                        var col = CreateColumn(ResolveColumnType(localProp.PropertyType, getter), maxLength, !mi.IsPublic, lazy);
                        col.HeaderText = localProp.Name;
                        col.ReadOnly = editableIndex == -1;
                        Columns.Add(col);
                    }
                }
        }

        /// <summary>
        /// Decides whether a property is cheap enough to read for every visible cell. LINQ
        /// EntitySet properties never are. Anonymous-type members, simple types and arrays always
        /// are. For _isEF sources nothing else is. Otherwise the getter's IL, after dropping one
        /// leading 0 byte, must match the short patterns named below: exactly 7 bytes, or the
        /// 11-byte debug form. Anything else counts as lazy.
        /// </summary>
        bool AllowEagerProp(Type elementType, System.Reflection.PropertyInfo propInfo)
        {
            if (propInfo.PropertyType.IsGenericType && propInfo.PropertyType.GetGenericTypeDefinition().FullName == "System.Data.Linq.EntitySet`1")
                return false;

            if (TypeUtil.IsAnonymous(elementType) ||
                TypeUtil.IsSimple(propInfo.PropertyType, false, false) || propInfo.PropertyType.IsArray)
                return true;

            if (_isEF)
                return false;

            // A getter without a readable IL body, or with a body under 7 bytes, is treated as
            // lazy.
            var il = propInfo.GetGetMethod()?.GetMethodBody()?.GetILAsByteArray();
            if (il == null || il.Length < 7) return false;
            if (il[0] == 0) il = il.Skip(1).ToArray(); // Debug build

            if (il[0] != 2 || il[1] != 0x7B) return false; // Expects ldarg.0, ldfld
            if (il.Length == 7) return true;
            if (il.Length == 11 && il[6] == 0x0A && il[9] == 0x06) return true; //  stloc.0, ldloc.0 (Debug build)
            return false;
        }

        /// <summary>
        /// Overload without the out flag; the proxy flag is discarded.
        /// </summary>
        static Type ReduceType(Type t, bool publicOnly)
        {
            return ReduceType(t, publicOnly, out publicOnly);
        }

        /// <summary>
        /// Maps a runtime type to the type to display; anonymous types come back unchanged. With
        /// publicOnly false, it climbs only past classes in dynamic assemblies named with the
        /// Castle.Proxies. prefix, setting isEF. With publicOnly true, it also climbs past
        /// non-public types outside dynamic, location-less or query assemblies. If the climb
        /// reaches object for an enumerable, the type's IEnumerable&lt;T&gt; interface is returned
        /// instead.
        /// </summary>
        static Type ReduceType(Type t, bool publicOnly, out bool isEF)
        {
            isEF = false;

			if (TypeUtil.IsAnonymous (t)) return t;

            Type original = t;

            if (!publicOnly)
                while (t.Assembly.IsDynamic && t.FullName.StartsWith("Castle.Proxies.")) { t = t.BaseType; isEF = true; }
            else
                while (!(t.IsPublic || t.Assembly.IsDynamic || t.Assembly.Location == null ||
                        LINQPad.ExecutionModel.QueryCompiler.IsQueryAssembly(t.Assembly.FullName, false))
                        || (t.Assembly.IsDynamic && t.FullName.StartsWith("Castle.Proxies.")))
                { t = t.BaseType; if (t.Assembly.IsDynamic && t.FullName.StartsWith("Castle.Proxies.")) isEF = true; }

            if (t == typeof(object) && typeof(IEnumerable).IsAssignableFrom(original))
                if (Util.Try(() => original.GetInterface("System.Collections.Generic.IEnumerable`1")) is Type enumerableT)
                    return enumerableT;

            return t;
        }

        void UpdateLoadOption()
        {
        }

        /// <summary>
        /// Infers the row element type. LINQ Binary maps to byte, and a non-enumerable source gives
        /// its own reduced type. For enumerables, a sealed IEnumerable&lt;T&gt; argument is final,
        /// because no item can be a subtype. Otherwise the list is scanned, with the declared T (or
        /// object) as the fallback baseline.
        /// </summary>
        Type GetElementType(object input, out bool isEF)
        {
            isEF = false;

			if (input?.GetType().FullName == "System.Data.Linq.Binary") return typeof(byte);
			
            var originalDSType = input.GetType();

            if (!(input is IEnumerable))
                return ReduceType(originalDSType, false, out isEF);

            Type elementType = typeof(object);
            if (Util.Try(() => originalDSType.GetInterface("System.Collections.Generic.IEnumerable`1")) is Type enumerableT)
            {
                elementType = ReduceType(enumerableT.GetGenericArguments()[0], false, out isEF);
                if (elementType.IsSealed) return elementType;
            }

            return GetCommonElementTypeFromList(elementType, out isEF);
        }

        /// <summary>
        /// Scans the items, unwrapping graph nodes, and returns their single shared reduced type.
        /// Any item equal to the baseline, or of type object, ends the scan with that type; two
        /// different item types end it with the baseline. Example with baseline object: types A, A,
        /// null, A give A; A then B give object. After 100 ms the scan stops: with more than 1000
        /// rows seen it keeps the type found so far, otherwise it uses the baseline.
        /// </summary>
        Type GetCommonElementTypeFromList(Type baseline, out bool isEF)
        {
            isEF = false;

            Type type = null;
            var sw = Stopwatch.StartNew();
            int rowCount = 0;

            foreach (var item in _dataSourceToUse)
            {
                rowCount++;
                if (sw.ElapsedMilliseconds > 100) // Don't keep trying forever
                    return rowCount > 1000 ? (type ?? baseline) : baseline;

                if (item == null) continue;

                object content = item;
                if (content is LINQPad.ObjectGraph.ISingleMetaGraphNodeGen isn) content = isn.GetContent();

                Type itemType = ReduceType(content.GetType(), false, out isEF);
                if (itemType == baseline) return baseline;
                if (itemType == typeof(object)) return typeof(object);
                if (type == null)
                    type = itemType;
                else if (itemType != type) return baseline;
            }
            return type ?? baseline;
        }

        /// <summary>
        /// A null item gives null. A getter exception becomes the cell value in detail mode, so the
        /// member row shows the exception as a link; in list mode the cell shows null.
        /// </summary>
        object GetProp(System.Reflection.PropertyInfo pi, object o)
        {
            if (o == null) return null;

            try
            {
                return pi.GetValue(o, null);
            }
            catch (Exception ex)
            {
                return _isDetail ? ex : null;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (_colWidthDirty)
            {
                // Only do this if the host Form actually exists, is a PluginForm, and has
                // already been resized at least once (otherwise, at this stage, any Form's
                // Width is the default).

                if (FindForm() is PluginForm form && form.Width != form.InitialWidth)
                    ResizeColumns();
            }

            base.OnPaint(e);
        }

        /// <summary>
        /// Auto-sizes columns once per _colWidthDirty request, with sort modes switched off during
        /// sizing and restored afterwards. Detail views also size rows and widen the value column.
        /// No column may exceed half the client width, or two fifths if several columns are that
        /// wide, or the space beside the narrower columns if only one is. Example: width 1000, one
        /// 700-pixel column, others totalling 300, row headers 40: the cap becomes 1000-300-40-3 =
        /// 657.
        /// </summary>
        void ResizeColumns()
        {
            if (_colWidthDirty)
            {
                try
                {
                    _autoSizingColumns = true;
                    // Cleared before sizing, so a paint during the work does not start another
                    // pass.
                    _colWidthDirty = false;

                    // Header height is 1.6 font heights: for a 14-pixel font, 14*16/10 = 22 pixels
                    // with integer division.
                    ColumnHeadersHeight = Font.Height * 16 / 10;

                    var sortModes = Columns.Cast<DataGridViewColumn>().Select(c => c.SortMode).ToArray();
                    foreach (DataGridViewColumn col in Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;

                    // Empty unbound list grids have no displayed cells to measure, so they size to
                    // their headers only.
                    if (_isDetail || _dataSourceToUse.Count > 0 || _isBound)
                        AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
                    else if (_dataSourceToUse.Count == 0)
                        AutoResizeColumns(DataGridViewAutoSizeColumnsMode.ColumnHeader);

                    if (_isDetail)
                    {
                        AutoResizeRows(DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders);
                        WinFormsServices.RunOnWinFormsTimer(() => AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders);

                        // Now widen out the first column if it's not quite wide enough, and will otherwise leave blank space
                        if (RowHeadersWidth + Columns[0].Width < ClientSize.Width - 10)
                            Columns[0].Width += Font.Height * 15;
                    }

                    int i = 0;
                    foreach (DataGridViewColumn col in Columns) col.SortMode = sortModes[i++];

                    int maxWidth = ClientSize.Width / 2;
                    var wideColumnCount = Columns.Cast<DataGridViewColumn>().Count(col => col.Width > maxWidth);

                    if (wideColumnCount > 1)
                        maxWidth = ClientSize.Width * 2 / 5;
                    else if (wideColumnCount == 1)
                    {
                        var pseudoMaxWidth = ClientSize.Width - Columns.Cast<DataGridViewColumn>().Where(col => col.Width <= maxWidth).Sum(col => col.Width) - RowHeadersWidth - 3;
                        // -3 because DisplayedCells incorrectly thinks a horizontal scrollbar is never required for the window width
                        // It's better that we smartly estimate the horizontal scrollbar width and subtract that, instead of making 
                        // detail-mode tables unnecessarily narrow!

                        if (pseudoMaxWidth > maxWidth) maxWidth = pseudoMaxWidth;
                    }

                    foreach (DataGridViewColumn col in Columns)
                        if (col.Width > maxWidth)
                            col.Width = maxWidth;
                }
                finally
                {
                    _autoSizingColumns = false;
                }
            }
        }

        /// <summary>
        /// Combines header and content widths for columns sized by DisplayedCells. If either width
        /// is zero or less, the larger one is returned unchanged. Otherwise the header width is a
        /// floor, and the content width gets padding by type: none for chars, three quarters of a
        /// font height for dates and times, half for Guids. Other types get less padding the wider
        /// they already are, and very short columns are raised to a minimum.
        /// </summary>
        internal static int AdjustPreferredColumnWidth(int headerWidth, int contentWidth, int maxInputLength, Type type)
        {
            if (headerWidth <= 0 || contentWidth <= 0) return Math.Max(headerWidth, contentWidth);

            return Math.Max(headerWidth, AdjustContentWidth());

            int AdjustContentWidth()
            {
                // Avoid a too-narrow char column:

                if (type == typeof(char) || type == typeof(char?))
                    return contentWidth;

                // Avoid line-breaking date/time columns:

                if (type == typeof(DateTime) || type == typeof(DateTime?)
                        || type == typeof(DateTimeOffset) || type == typeof(DateTimeOffset?)
                        || type == TypeUtil.DateOnlyType || type == TypeUtil.DateOnlyNullableType
                        || type == TypeUtil.TimeOnlyType || type == TypeUtil.TimeOnlyNullableType)
                {
                    return contentWidth + GridFont.Height * 3 / 4;
                }

                if (type == typeof(Guid) || type == typeof(Guid?))
                    return contentWidth + GridFont.Height / 2;

                // For short editable strings, padding is capped so the column is not much wider
                // than the editor needs. With a 14-pixel font and a max length of 10, the estimate
                // is 14*10*42/100 + 14 = 72 pixels, so content 50 pixels wide may grow by at most
                // 22.
                int maxAdjustment = int.MaxValue;

                if (type == typeof(string) && maxInputLength > 0 && maxInputLength < 100)
                {
                    // Account for the length of the editable cell
                    int estimatedLength = GridFont.Height * maxInputLength * 42 / 100 + GridFont.Height;
                    maxAdjustment = Math.Max(0, estimatedLength - contentWidth);
                }

                int AddLittleSpace(int amount) => contentWidth + Math.Min(maxAdjustment, amount);

                // Padding steps by content width in font heights: above 8 none, above 6 half a
                // height, above 5 three quarters, above 4 a full height. With a 14-pixel font,
                // content 80 pixels wide is above 70 but not above 84, so it becomes 80 + 10 = 90
                // when no cap applies.
                if (contentWidth > GridFont.Height * 8) return contentWidth;
                if (contentWidth > GridFont.Height * 6) return AddLittleSpace(GridFont.Height / 2);
                if (contentWidth > GridFont.Height * 5) return AddLittleSpace(GridFont.Height * 3 / 4);
                if (contentWidth > GridFont.Height * 4) return AddLittleSpace(GridFont.Height);

                // Narrow columns get a minimum of 10/3 font heights for numeric types other than
                // byte and 2.5 font heights otherwise, but only when no editing cap applies.
                // Example with a 14-pixel font: an int column with content 20 wide gets max(46, 20
                // + 21) = 46.
                int minLengthOnly
                    = type != typeof(byte) && type != typeof(byte?) && TypeUtil.IsNumeric(type) ? GridFont.Height * 10 / 3
                    : GridFont.Height * 5 / 2;

                return contentWidth < minLengthOnly && maxAdjustment == int.MaxValue
                    ? Math.Max(minLengthOnly, contentWidth + GridFont.Height * 3 / 2)
                    : AddLittleSpace(GridFont.Height * 3 / 2);
            }
        }


        /// <summary>
        /// Above MaxRowsToColumnSize rows, a divider double-click sizes from the displayed cells
        /// instead of going to the base handler.
        /// </summary>
        protected override void OnColumnDividerDoubleClick(DataGridViewColumnDividerDoubleClickEventArgs e)
        {
            if (e.ColumnIndex >= 0 && RowCount > MaxRowsToColumnSize)
                AutoResizeColumn(e.ColumnIndex, DataGridViewAutoSizeColumnMode.DisplayedCells);
            else
                base.OnColumnDividerDoubleClick(e);
        }

        /// <summary>
        /// Tracks a left-drag from OnMouseMove, so dragging a header (for example to reorder
        /// columns) is not taken for a sort click.
        /// </summary>
        bool _mouseMoved;
        Point _lastMousePos = Point.Empty;

        /// <summary>
        /// In unbound grids, a left-click on a header picks the matching selection mode: a column
        /// header selects columns and a row header selects rows. A right-click on a column header
        /// records its index for the header menu.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            _mouseMoved = false;
            _lastMousePos = Point.Empty;

            if (!_isBound && e.Button == MouseButtons.Left)
            {
                var hit = HitTest(e.X, e.Y);
                switch (hit.Type)
                {
                    case DataGridViewHitTestType.ColumnHeader:
                    case DataGridViewHitTestType.RowHeader:
                        // While a header is resized (sizing cursor shown), double buffering is
                        // off; OnMouseUp turns it back on.
                        if (Cursor == Cursors.SizeWE || Cursor == Cursors.SizeNS) DoubleBuffered = false;
                        if (hit.Type == DataGridViewHitTestType.ColumnHeader) SelectionMode = DataGridViewSelectionMode.ColumnHeaderSelect;
                        else SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
                        break;
                }
            }

            if (e.Button == MouseButtons.Right)
            {
                var hit = HitTest(e.X, e.Y);
                if (hit.Type == DataGridViewHitTestType.ColumnHeader) _lastColumnRightClicked = hit.ColumnIndex;
            }

            base.OnMouseDown(e);
        }

        /// <summary>
        /// Set once the user clicks a column header or resizes a column. From then on, async
        /// batches no longer trigger automatic column sizing.
        /// </summary>
        bool _columnHeaderClicked = false;

        protected override void OnMouseUp(MouseEventArgs e)
        {
            DoubleBuffered = true;
            _mouseMoved = false;
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Link clicks are handled only in unbound grids. The base event always fires, even if
        /// handling throws.
        /// </summary>
        protected override void OnCellContentClick(DataGridViewCellEventArgs e)
        {
            try
            {
                if (!_isBound && e.ColumnIndex >= 0 && e.RowIndex >= 0)
                    if (this[e.ColumnIndex, e.RowIndex] is DataGridViewLinkCell cell)
                        ProcessCellContentClick(cell);
            }
            finally
            {
                base.OnCellContentClick(e);
            }
        }

        /// <summary>
        /// Acts on a link-cell click. A Hyperlinq runs its action, opens a file URI, runs a query
        /// through the server, or launches a browser; a Uri launches a browser. Any other value is
        /// explored in a new grid panel, and the cell shows "Fetching..." while it is read.
        /// Afterwards the cell's Tag records the outcome, and OnCellValueNeeded shows that Tag in
        /// place of the value.
        /// </summary>
        void ProcessCellContentClick(DataGridViewLinkCell cell)
        {
            // A flex cell holding an atomic value is plain text, so clicking it does nothing.
            if (cell is FlexLinkCell && !((FlexLinkCell)cell).InLinkMode) return;

            var getRealValue = new Func<object>(() => GetRealValue(cell.ColumnIndex, cell.RowIndex));

            var valueType = cell.ValueType;
            // A DumpContainer column is dispatched on the type of its current content, so a
            // container holding a Hyperlinq or Uri behaves like one.
            if (valueType == typeof(DumpContainer))
            {
                if (getRealValue() is object obj)
                    valueType = obj.GetType();
            }

            if (valueType == typeof(Hyperlinq))
            {
                if (!(getRealValue() is Hyperlinq h)) return;

                if (h.Action != null)
                {
                    var container = new Action(() => { try { h.Action(); } catch (Exception ex) { System.Windows.Forms.MessageBox.Show(ex.Message); } });

                    if (h.RunOnNewThread)
                        new System.Threading.Thread(container.Invoke) { Name = "Hyperlinq User Action", IsBackground = true }.Start();
                    else
                        container();
                }
                else if (h.Query == null && h.Uri.StartsWith("file:///"))
                {
                    LINQPad.IO.FileUtil.OpenFileUri(h.Uri);
                }
                else if (h.Query != null)
                {
                    var server = ExecutionModel.Server.CurrentServer;
                    if (server != null) server.OpenAndRunQuery(h.Query, h.QueryLanguage, h.CloseWhenComplete);
                }
                else if (h.Uri != null)
                    Web.WebHelper.LaunchBrowser(h.Uri);

                return;
            }

            if (valueType == typeof(Uri))
            {
                var uri = getRealValue();
                if (uri != null)
                    Web.WebHelper.LaunchBrowser(uri.ToString());
                return;
            }

            // The placeholder Tag is painted at once, through InvalidateCell and Update, before
            // the possibly slow read below.
            cell.Tag = "Fetching...";
            InvalidateCell(cell);

            // Automatically adjust the column width if it's tiny
            if (cell.OwningColumn.Width < GridFont.Height * 5)
                AutoResizeColumn(cell.ColumnIndex, DataGridViewAutoSizeColumnMode.DisplayedCells);

            Update();

            bool isNull = false;
            bool isEmpty = false;
            bool isCircular = false;

            try
            {
                var val = getRealValue();
                // The new panel's title is the member name: the row header in detail mode, the
                // column header otherwise.
                var name = _isDetail ? Rows[cell.RowIndex].HeaderCell.Value as string : Columns[cell.ColumnIndex].HeaderText;

                isNull = val == null;
                if (!isNull)
                {
                    // Empty lists are explored only when this grid is editable. A value equal to
                    // the source is marked "(==this)" but is still explored.
                    isEmpty = (val is System.Collections.IList && ((System.Collections.IList)val).Count == 0);
                    if (!isEmpty) isCircular = val.Equals(_customDataSource);
                }

                if (!isNull && (!isEmpty || IsEditable))
                {
                    // The value is read again keeping any dump-options wrapper, so the child grid
                    // receives those options. The row item (item 0 in detail mode) becomes Parent
                    // for the child's save-changes adapter.
                    var parent = GetRealValue(cell.ColumnIndex, cell.RowIndex, preserveDumpOptionsPresenter: true);
                    var relatedTo = _dataSourceToUse[_isDetail ? 0 : cell.RowIndex];

                    parent.Explore(new Extensibility.DataContext.GridOptions
                    {
                        PanelTitle = name,
                        IncludePrivateMembers = _showPrivateMembers,
                        Parent = relatedTo,
                        FormatStrings = _formatStrings,
                        UseInvariantCultureForNumbers = _useInvariantCultureForNumbers
                    });
                }
            }
            finally
            {
                // The Tag outlives the click. Null restores normal value display, while the other
                // strings replace the value until a sort clears all Tags.
                cell.Tag = isNull ? "null" : (isEmpty ? "(0 items)" : (isCircular ? "(==this)" : null));
                InvalidateCell(cell);
            }
        }

        /// <summary>
        /// Chooses the column class from the member type. Bool gets check boxes (three-state for
        /// bool?), controls and atomic types get text, object and graph-node types get flex links,
        /// and strings, binary and XML get multiline editors. Other composite types and Uri get
        /// link columns. Sortability, tooltip, menus, value type and an italic header for
        /// non-public members are then applied.
        /// </summary>
        private DataGridViewColumn CreateColumn(Type elementType, int? maxLength, bool nonPublic, bool lazy)
        {
            DataGridViewColumn col;

            if (elementType == typeof(bool?))
                col = new CustomDataGridViewCheckBoxColumn(true);
            else if (elementType == typeof(bool))
                col = new CustomDataGridViewCheckBoxColumn(false);
            else if (typeof(LINQPad.Controls.Control).IsAssignableFrom(elementType))
                col = new CustomDataGridViewTextBoxColumn();
            else if (elementType == typeof(object) || elementType != typeof(Hyperlinq) && typeof(LINQPad.ObjectGraph.IMetaGraphNodeGen).IsAssignableFrom(elementType))
                col = new FlexLinkColumn();
            else if (elementType == typeof(string) || elementType == typeof(byte[])
                   || elementType.FullName == "System.Data.Linq.Binary" || typeof(System.Xml.Linq.XContainer).IsAssignableFrom(elementType))
            {
                var mlc = new MultilineColumn();
                // Only string columns take the adapter's max length; binary and XML columns use
                // MaxEditableLength.
                if (maxLength.HasValue && elementType == typeof(string))
                    mlc.MaxInputLength = maxLength.Value;
                else
                    mlc.MaxInputLength = MaxEditableLength;

                col = mlc;
            }
            else if (!IsAtomic(elementType) || elementType == typeof(Uri))
            {
                // Collection types get green links and other objects blue ones; lazy members get
                // the lazy column variant.
                col = lazy ? new LazyLinkColumn() : new DataGridViewLinkColumn();
                ((DataGridViewLinkColumn)col).LinkColor = typeof(System.Collections.IEnumerable).IsAssignableFrom(elementType) ? Themer.GreenText : Themer.BlueText;
                ((DataGridViewLinkColumn)col).LinkBehavior = LinkBehavior.HoverUnderline;
                col.ReadOnly = true;
            }
            else
                col = new CustomDataGridViewTextBoxColumn();

            // Link columns are only sortable when their values are comparable.

            if (_dataSourceToUse.Count < MaxRowsToSort &&
                (!(col is DataGridViewLinkColumn) || typeof(IComparable).IsAssignableFrom(elementType)))
                col.SortMode = DataGridViewColumnSortMode.Programmatic;
            else
                col.SortMode = DataGridViewColumnSortMode.NotSortable;

            col.ToolTipText = TypeUtil.FormatTypeName(elementType, true);
            col.ContextMenuStrip = _cellContextMenu;
            col.HeaderCell.ContextMenuStrip = _headerContextMenu;
            col.ValueType = elementType;

            if (nonPublic) col.HeaderCell.Style.Font = GridItalicFont;

            return col;
        }

        /// <summary>
        /// Detail-mode counterpart of CreateColumn: one row per member, named in its header,
        /// holding a single cell typed like the member. Unlike columns, bool? gets a plain text
        /// cell and multiline cells wrap text. Each row is at least 1.25 font heights tall.
        /// </summary>
        private DataGridViewRow CreateRow(Type type, int? maxLength, string headerText, bool nonPublic, bool lazy)
        {
            var row = new DataGridViewRow()
            {
                MinimumHeight = Font.Height * 5 / 4
            };

            row.HeaderCell = new DataGridViewRowHeaderCell() { Value = headerText };
            if (nonPublic) row.HeaderCell.Style.Font = GridItalicFont;

            row.HeaderCell.ToolTipText = TypeUtil.FormatTypeName(type, true);
            DataGridViewCell cell;

            if (type == typeof(bool?))
                cell = new DataGridViewTextBoxCell();
            else if (type == typeof(bool))
                cell = new CustomDataGridViewCheckBoxCell(false);
            else if (type == typeof(string) || type == typeof(byte[])
                    || type.FullName == "System.Data.Linq.Binary" || typeof(System.Xml.Linq.XContainer).IsAssignableFrom(type))
            {
                var mlc = new MultilineCell();
                mlc.Style.WrapMode = DataGridViewTriState.True;
                if (maxLength.HasValue && type == typeof(string))
                    mlc.MaxInputLength = maxLength.Value;
                else
                    mlc.MaxInputLength = MaxEditableLength;

                cell = mlc;
            }
            else if (typeof(LINQPad.Controls.Control).IsAssignableFrom(type))
                cell = new DataGridViewTextBoxCell();
            else if (type == typeof(object) || type != typeof(Hyperlinq) && typeof(LINQPad.ObjectGraph.IMetaGraphNodeGen).IsAssignableFrom(type))
                cell = new FlexLinkCell();
            else if (IsAtomic(type))
                cell = new DataGridViewTextBoxCell();
            else
            {
                var c = typeof(System.Collections.IEnumerable).IsAssignableFrom(type) ? Themer.GreenText : Themer.BlueText;
                cell = lazy ? new LazyLinkCell()
                        { LinkColor = c, VisitedLinkColor = c, LinkBehavior = LinkBehavior.HoverUnderline }
                        : new DataGridViewLinkCell()
                        { LinkColor = c, VisitedLinkColor = c, LinkBehavior = LinkBehavior.HoverUnderline };
            }

            cell.ValueType = type;
            row.Cells.Add(cell);
            row.ContextMenuStrip = _cellContextMenu;
            return row;
        }

        /// <summary>
        /// Hex text, two upper-case digits per byte, cut after maxLength bytes with "..." appended.
        /// Example: {1, 255} with the prefix gives "0x01FF"; 1500 bytes with maxLength 1000 give
        /// 2000 digits plus "...".
        /// </summary>
        private static string FormatByteArray(byte[] value, int maxLength, bool addHexPrefix)
        {
            return (addHexPrefix ? "0x" : "")
                + string.Concat(value.Take(maxLength).Select(b => b.ToString("X2")))
                + (value.Length > maxLength ? "..." : "");
        }

        /// <summary>
        /// Inverse of FormatByteArray for cell edits. Null or "null" gives null; dashes and
        /// whitespace are ignored; an optional 0x prefix is removed; an odd digit count gets a
        /// leading zero; empty text gives an empty array. Example: "0x1-2 abc" becomes "12abc",
        /// then "012abc", giving {0x01, 0x2A, 0xBC}. A non-hex digit makes Convert.ToByte throw
        /// FormatException, which OnCellParsing catches.
        /// </summary>
        private static byte[] ParseByteArray(string value)
        {
            if (value == null || value == "null") return null;

            value = new string(value.Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray());
            if (value.StartsWith("0x") || value.StartsWith("0X")) value = value.Substring(2);
            if (value == "") return new byte[0];

            if (value.Length % 2 != 0) value = "0" + value;

            var bytes = new byte[value.Length / 2];
            for (int i = 0; i < value.Length; i += 2)
                bytes[i / 2] = Convert.ToByte(value.Substring(i, 2), 16);

            return bytes;
        }

        /// <summary>
        /// Supplies virtual-mode cell values, and a string Tag set by a link click takes
        /// precedence. For link cells other than flex and DumpContainer ones: Binary shows hex;
        /// Uri, Hyperlinq and Microsoft.SqlServer.Types values show ToString; XML shows up to 1000
        /// characters; expanded or eager cells show the real value; unexpanded lazy cells show the
        /// member name. Other cells show the real value and subscribe to DumpContainer changes.
        /// </summary>
        protected override void OnCellValueNeeded(DataGridViewCellValueEventArgs e)
        {
            var cell = this[e.ColumnIndex, e.RowIndex];

            if (cell.Tag is string)
            {
                e.Value = cell.Tag;
                return;
            }

            if (cell is DataGridViewLinkCell && !(cell is FlexLinkCell) && cell.ValueType != typeof(DumpContainer))
            {
                var type = TypeUtil.CollapseNullable(cell.ValueType);

                if (type.FullName == "System.Data.Linq.Binary")
                {
                    // ToArray is called dynamically on the Binary value, and any failure leaves
                    // e.Value unset.
                    dynamic binary = GetRealValue(e.ColumnIndex, e.RowIndex);
                    if (binary == null)
                        e.Value = null;
                    else
                        try { e.Value = FormatByteArray(binary.ToArray(), 1000, ReadOnly); }
                        catch { }
                }
                else if (type == typeof(Uri) || type == typeof(Hyperlinq) || type.Namespace == "Microsoft.SqlServer.Types")
                {
                    var val = GetRealValue(e.ColumnIndex, e.RowIndex);
                    e.Value = val == null ? null : val.ToString();
                }
                else if (type != null && typeof(System.Xml.Linq.XContainer).IsAssignableFrom(type))
                {
                    var xml = GetRealValue(e.ColumnIndex, e.RowIndex) as System.Xml.Linq.XContainer;
                    e.Value = xml == null ? null : StringUtil.LimitLength(xml.ToString(), 1000);
                }
                else if (_expandedColumns.Contains(Columns[e.ColumnIndex]) || !(cell is LazyLinkCell))
                    e.Value = GetRealValue(e.ColumnIndex, e.RowIndex);
                else if (_isDetail)
                    e.Value = Rows[e.RowIndex].HeaderCell.Value;
                else
                    e.Value = Columns[e.ColumnIndex].HeaderText;
            }
            else
            {
                var val = GetRealValue(e.ColumnIndex, e.RowIndex, subscribeDumpContainer: true);
                bool linkMode = false;

                // Link mode follows the current value, so one flex column can mix plain atomic
                // values with clickable objects. Non-atomic values that are comparable stay as
                // values; others show their ObjectToString caption.
                if (cell is FlexLinkCell flexCell)
                    flexCell.InLinkMode = linkMode = val != null && !IsAtomic(val.GetType());

                e.Value = linkMode && !(val is IComparable) ? ObjectToString(val) : val;
            }
        }

        #region LazyLinkColumn/Cell

        /// <summary>
        /// Link column whose cells are LazyLinkCell. OnCellValueNeeded checks for that cell type
        /// and shows the member name instead of reading the property.
        /// </summary>
        class LazyLinkColumn : DataGridViewLinkColumn
        {
            public LazyLinkColumn()
            {
                CellTemplate = new LazyLinkCell();
            }
        }

        class LazyLinkCell : DataGridViewLinkCell
        {
            public LazyLinkCell()
            {
                LinkColor = Themer.BlueText;
                VisitedLinkColor = Themer.PurpleText;
            }
        }

        #endregion

        /// <summary>
        /// Text column that sends DisplayedCells sizing through AdjustPreferredColumnWidth, using
        /// its own max input length and value type. Other sizing modes use the base width.
        /// </summary>
        class CustomDataGridViewTextBoxColumn : DataGridViewTextBoxColumn
        {
            public override int GetPreferredWidth(DataGridViewAutoSizeColumnMode autoSizeColumnMode, bool fixedHeight)
            {
                if (autoSizeColumnMode == DataGridViewAutoSizeColumnMode.DisplayedCells)
                {
                    int headerWidth = base.GetPreferredWidth(DataGridViewAutoSizeColumnMode.ColumnHeader, fixedHeight);
                    int contentWidth = base.GetPreferredWidth(DataGridViewAutoSizeColumnMode.DisplayedCellsExceptHeader, fixedHeight);

                    return AdjustPreferredColumnWidth(headerWidth, contentWidth, MaxInputLength, ValueType);
                }

                return base.GetPreferredWidth(autoSizeColumnMode, fixedHeight);
            }
        }

        #region CustomDataGridViewCheckBoxColumn/Cell

        class CustomDataGridViewCheckBoxColumn : DataGridViewCheckBoxColumn
        {
            public CustomDataGridViewCheckBoxColumn() { }

            public CustomDataGridViewCheckBoxColumn(bool threeState) : base(threeState)
            {
                CellTemplate = new CustomDataGridViewCheckBoxCell(threeState);
            }
        }

        class CustomDataGridViewCheckBoxCell : DataGridViewCheckBoxCell
        {
            public CustomDataGridViewCheckBoxCell() { }
            public CustomDataGridViewCheckBoxCell(bool threeState) : base(threeState) { }

            /// <summary>
            /// Normalises values before base formatting. In three-state cells, 1, 0 and 2 (or the
            /// configured true, false and indeterminate values) map to Checked, Unchecked and
            /// Indeterminate. In two-state cells any non-zero int is true and 0 is false. For
            /// clipboard copies the result becomes "True", "False", or an empty string for
            /// indeterminate, so exports contain text instead of check states.
            /// </summary>
            protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle, TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
            {
                if (value != null)
                    if (ThreeState)
                    {
                        if (value.Equals(TrueValue) || (value is int && (int)value == 1))
                            value = CheckState.Checked;
                        else if (value.Equals(FalseValue) || (value is int && (int)value == 0))
                            value = CheckState.Unchecked;
                        else if (value.Equals(IndeterminateValue) || (value is int && (int)value == 2))
                            value = CheckState.Indeterminate;
                    }
                    else
                    {
                        if (value.Equals(TrueValue) || (value is int && (int)value != 0))
                            value = true;
                        else if (value.Equals(FalseValue) || (value is int && (int)value == 0))
                            value = false;
                    }

                var val = base.GetFormattedValue(value, rowIndex, ref cellStyle, valueTypeConverter, formattedValueTypeConverter, context);

                if (val != null && (context & DataGridViewDataErrorContexts.ClipboardContent) != 0)
                {
                    if (val is bool)
                        return (bool)val ? "True" : "False";

                    if (val is CheckState)
                    {
                        switch ((CheckState)val)
                        {
                            case CheckState.Checked: return "True";
                            case CheckState.Unchecked: return "False";
                            default: return "";
                        }
                    }

                    if ("Selected".Equals(val)) return "True";
                    if ("Cleared".Equals(val)) return "False";
                    if ("Indeterminate".Equals(val)) return "";
                }

                return val;
            }
        }

        #endregion

        #region FlexColumn/Cell

        /// <summary>
        /// Read-only link column whose FlexLinkCell cells look and act as links only when they hold
        /// a composite value.
        /// </summary>
        class FlexLinkColumn : DataGridViewLinkColumn
        {
            public FlexLinkColumn()
            {
                CellTemplate = new FlexLinkCell();
                ReadOnly = true;
            }
        }

        /// <summary>
        /// Starts in link mode, and switching updates link behaviour and all colours together.
        /// Mouse events reach the link logic only in link mode, so plain values get no hover
        /// underline or click.
        /// </summary>
        class FlexLinkCell : DataGridViewLinkCell
        {
            bool _inLinkMode = true;

            public bool InLinkMode
            {
                get { return _inLinkMode; }
                set
                {
                    if (_inLinkMode == value) return;
                    _inLinkMode = value;
                    LinkBehavior = _inLinkMode ? LinkBehavior.HoverUnderline : LinkBehavior.NeverUnderline;
                    LinkColor = _inLinkMode ? Themer.BlueText : Themer.WindowText;
                    VisitedLinkColor = _inLinkMode ? Themer.PurpleText : Themer.WindowText;
                    ActiveLinkColor = _inLinkMode ? Themer.RedText : Themer.WindowText;
                }
            }

            protected override void OnMouseMove(DataGridViewCellMouseEventArgs e)
            {
                if (_inLinkMode) base.OnMouseMove(e);
            }

            protected override void OnMouseDown(DataGridViewCellMouseEventArgs e)
            {
                if (_inLinkMode) base.OnMouseDown(e);
            }

            protected override void OnMouseUp(DataGridViewCellMouseEventArgs e)
            {
                if (_inLinkMode) base.OnMouseUp(e);
            }
        }

        #endregion

        object GetDataItem(int row)
        {
            return _dataSourceToUse[row];
        }

        /// <summary>
        /// Returns the item at a row, unwrapping a single-content graph node. With consumeHighlight
        /// set, a Highlight node with a parseable colour paints that row's background. Getters pass
        /// true and setters false.
        /// </summary>
        object GetRowItem(int rowIndex, bool consumeHighlight)
        {
            LINQPad.ObjectGraph.Highlight h = null;

            var val = _dataSourceToUse[rowIndex];
            if (val is LINQPad.ObjectGraph.ISingleMetaGraphNodeGen isn)
            {
                // This is mainly here for KeyInfoNode/ObjectNodes in ConsumeHighlightedNode node sets:
                val = isn.GetContent();

                if (consumeHighlight &&
                    isn is LINQPad.ObjectGraph.Highlight && rowIndex < Rows.Count &&
                    GetColorFromHighlight(h = ((LINQPad.ObjectGraph.Highlight)isn)) is Color color) Rows[rowIndex].DefaultCellStyle.BackColor = color;
            }

            return val;
        }

        /// <summary>
        /// For object-typed members, samples every row's value and returns the single runtime type
        /// they share, made nullable when some values are null and the type is a value type. Two
        /// different types, a getter exception, more than 500 ms, no rows, or more than
        /// MaxRowsToSort rows keep object. Example: values null, 5, 7 give Nullable&lt;int&gt;;
        /// values 5 and "x" keep object.
        /// </summary>
        Type ResolveColumnType(Type columnType, Func<int, object> valueGetter)
        {
            if (columnType != typeof(object)) return columnType;     // Not object type? We're done.
            if (_dataSourceToUse.Count == 0 || _dataSourceToUse.Count > MaxRowsToSort) return columnType;    // No rows? We're done.

            var sw = Stopwatch.StartNew();
            Type lastType = valueGetter(0)?.GetType();
            bool foundNull = (lastType == null);

            for (int i = 1; i < _dataSourceToUse.Count; i++)
            {
                if (sw.ElapsedMilliseconds > 500) return columnType;	// Bail out if this takes too long
                try
                {
                    var type = valueGetter(i)?.GetType();
                    if (type != lastType)
                    {
                        if (type == null) foundNull = true;		// Found a null
                        else if (lastType == null) lastType = type; // If we found a non-null after some nulls, then that's our type
                        else return columnType;				// Found two types
                    }
                }
                catch
                {
                    return columnType;						// Can't resolve type
                }
            }

            if (lastType != null && foundNull && lastType.IsValueType)
                lastType = typeof(Nullable<>).MakeGenericType(lastType);

            return lastType ?? columnType;
        }

        /// <summary>
        /// A Highlight takes its colour from a background in its inline style, or, for class
        /// "highlight", from a fixed colour chosen by theme. A colour ColorTranslator cannot parse
        /// gives null.
        /// </summary>
        static Color? GetColorFromHighlight(LINQPad.ObjectGraph.Highlight h)
        {
            string color = !string.IsNullOrEmpty(h.Style) ? ParseColorFromStyle(h.Style)
                : h.Class == "highlight" ? (LocalUserOptions.Instance.UseDarkTheme ? "#fffa0d" : "#ff8")
                : null;

            if (!string.IsNullOrEmpty(color))
                try { return ColorTranslator.FromHtml(color); }
                catch { }

            return null;
        }

        /// <summary>
        /// Takes the text after "background:" or "background-color:" up to the next semicolon or
        /// the appended trailing space, then trims it. The space makes a value at the very end
        /// still match. Example: "color:red; background: yellow" yields "yellow".
        /// </summary>
        static string ParseColorFromStyle(string style)
        {
            if (!style.Contains("background")) return null;
            return System.Text.RegularExpressions.Regex.Match(style + " ", @"background(-color)?\s*:\s*([^;]+)[\s;]").Groups[2].Value.Trim();
        }

        /// <summary>
        /// Type-ahead search in the current column. Keys typed within a second of each other extend
        /// the search string, and the search continues from the current row; after a pause it
        /// starts over from the top. The first row whose formatted text starts with the string,
        /// ignoring case, becomes current. Example: typing "b" then "e" quickly moves to the first
        /// "B..." row, then onward to the first "Be..." row.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Any keypress clears the suppression set by OnCellParsing, so later data errors show
            // messages again.
            _suppressParseErrors = false;

            if (char.IsLetterOrDigit(e.KeyChar) || char.IsSymbol(e.KeyChar))
                if (CurrentCell != null)
                {
                    if (DateTime.UtcNow > _searchKeyExpiry) _searchString = "";

                    int i = _searchString == "" ? 0 : CurrentCell.RowIndex;
                    _searchString += e.KeyChar.ToString();

                    while (i < Rows.Count)
                    {
                        string formatted = this[CurrentCell.ColumnIndex, i].FormattedValue as string;
                        if (formatted != null && formatted.StartsWith(_searchString, StringComparison.CurrentCultureIgnoreCase))
                        {
                            CurrentCell = this[CurrentCell.ColumnIndex, i];
                            break;
                        }
                        i++;
                    }
                    _searchKeyExpiry = DateTime.UtcNow.AddSeconds(1);
                }

            base.OnKeyPress(e);
        }

        string _searchString = "";
        DateTime _searchKeyExpiry;

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
        }


        /// <summary>
        /// Atomic values show as plain text and are not explorable: TypeUtil's simple types, plus
        /// the hierarchy ID types (nullable too) and DbGeography, all matched by full name.
        /// </summary>
        public static bool IsAtomic(Type t)
        {
            return TypeUtil.IsSimple(t, true, false) || t.FullName == "Microsoft.SqlServer.Types.SqlHierarchyId" ||
                    t.FullName.StartsWith("System.Nullable`1[[Microsoft.SqlServer.Types.SqlHierarchyId,") ||
                    t.FullName == "Microsoft.EntityFrameworkCore.HierarchyId" || t.FullName.StartsWith("System.Nullable`1[[Microsoft.EntityFrameworkCore.HierarchyId,") ||
                    t.FullName == "System.Data.Spatial.DbGeography";
        }


        /// <summary>
        /// True while a row is being added, or when the current cell is on the placeholder row past
        /// the end of the list.
        /// </summary>
        public bool IsInNewRow
        {
            get
            {
                return _addingNewRow || CurrentCell != null && CurrentCell.RowIndex >= _dataSourceToUse.Count;
            }
        }

        private void LoadEntities()
        {
        }

        /// <summary>
        /// Records where a left-drag started, and flags it as moved once the pointer has travelled
        /// more than 3 pixels horizontally.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                if (_lastMousePos == Point.Empty) _lastMousePos = e.Location;
                else if (Math.Abs(e.Location.X - _lastMousePos.X) > 3) _mouseMoved = true;

            base.OnMouseMove(e);
        }

        /// <summary>
        /// Width changes made by ResizeColumns don't count; any other width change counts as user
        /// interaction.
        /// </summary>
        protected override void OnColumnWidthChanged(DataGridViewColumnEventArgs e)
        {
            if (!_autoSizingColumns) _columnHeaderClicked = true;
            base.OnColumnWidthChanged(e);
        }

        /// <summary>
        /// Sorts the underlying list by the clicked column. This happens only in unbound list grids
        /// with more than one row and fewer than MaxRowsToSort, on an unmodified left click that
        /// was neither a drag nor a resize, on a programmatically sortable column. Clicking the
        /// column last sorted ascending sorts it descending; any other click sorts ascending.
        /// </summary>
        protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
        {
            _columnHeaderClicked = true;

            if (!_isDetail && !_isBound && !_mouseMoved && e.Button == MouseButtons.Left &&
                    Cursor != Cursors.SizeWE && RowCount > 1 && RowCount < MaxRowsToSort &&  // No sorting above max rows!
                    e.ColumnIndex >= 0 && Columns[e.ColumnIndex].SortMode == DataGridViewColumnSortMode.Programmatic && ModifierKeys == Keys.None)
            {
                if (!_isBound && !ReadOnly)
                {
                    // Pending edits are committed and saved first. If either step fails, the sort
                    // is abandoned and the edited row stays where it is.
                    if (!CommitEdit(DataGridViewDataErrorContexts.Commit)) return;
                    if (_rowBeingEdited > -1 && !SaveChanges(_rowBeingEdited)) return;
                }

                var tempCursor = Cursor;
                // Values without IComparable are compared by their ToString text. If
                // Comparer.Default throws ArgumentException, for example for an int against a
                // string, both sides are compared as strings. Nulls go to Comparer.Default, which
                // orders null before any value.
                Comparison<object> compare = (x, y) =>
                {
                    var xo = _objectValueGetters[e.ColumnIndex](x);
                    var yo = _objectValueGetters[e.ColumnIndex](y);

                    if (xo != null && !(xo is IComparable))
                    {
                        xo = xo.ToString();
                        if (yo != null) yo = yo.ToString();
                    }
                    else if (xo == null && yo != null && !(yo is IComparable))
                    {
                        yo = yo.ToString();
                    }

                    try
                    {
                        return Comparer.Default.Compare(xo, yo);
                    }
                    catch (ArgumentException)
                    {
                        if (xo != null && !(xo is string)) xo = xo.ToString();
                        if (yo != null && !(yo is string)) yo = yo.ToString();
                        return Comparer.Default.Compare(xo, yo);
                    }
                };

                var comparer = new ComparisonComparer<object>(compare);

                var rows = _dataSourceToUse as IEnumerable<object> ?? _dataSourceToUse.Cast<object>();

                if (_lastColumnSortIndex == e.ColumnIndex && !_lastDescending)
                {
                    // The sorted copy replaces the row list, so row indexes refer to the new order
                    // from here on.
                    _dataSourceToUse = rows.OrderByDescending(x => x, comparer).ToList();
                    _lastDescending = true;
                }
                else
                {
                    _lastDescending = false;
                    _dataSourceToUse = rows.OrderBy(x => x, comparer).ToList();
                }

                ApplyUserDecoratedColors();

                // Tags from link clicks belong to the old row positions, so every cell's Tag is
                // cleared and all columns are repainted.
                for (int col = 0; col < Columns.Count; col++)
                {
                    InvalidateColumn(col);
                    for (int row = 0; row < Rows.Count; row++)
                        this[col, row].Tag = null;
                }

                _lastColumnSortIndex = e.ColumnIndex;

                // Read-only grids select the top cell of the sorted column on the WinForms timer,
                // after the click has been processed. Editable grids clear the current cell.
                if (ReadOnly)
                {
                    WinFormsServices.RunOnWinFormsTimer(() =>
                    {
                        foreach (DataGridViewColumn c in SelectedColumns)
                            c.Selected = false;

                        CurrentCell = this[e.ColumnIndex, 0];
                        CurrentCell.Selected = true;
                    });
                }
                else
                    CurrentCell = null;
            }

            base.OnColumnHeaderMouseClick(e);
        }

        Action ApplyUserDecoratedColors = () => { };

        /// <summary>
        /// Writes an edited cell back to the row item through the setter delegates. It first
        /// records the original value of each member touched in the current row edit, so
        /// AbandonEdit can restore it. In detail mode the row index picks the member and the item
        /// is always row 0. In list mode a different row index starts a new edit, and an index
        /// equal to the list length appends a new instance of the element type. Setter
        /// ArgumentExceptions appear in a message box.
        /// </summary>
        protected override void OnCellValuePushed(DataGridViewCellValueEventArgs e)
        {
            if (!_isBound)
            {
                Action actuallyPushValue;

                if (_isDetail)
                {
                    if (_rowBeingEdited < 0)
                    {
                        _rowBeingEdited = 0;
                        _originalEditValues = new Dictionary<int, object>();
                    }
                    if (!_originalEditValues.ContainsKey(e.RowIndex))
                        _originalEditValues[e.RowIndex] = GetRealValue(e.ColumnIndex, e.RowIndex);

                    actuallyPushValue = () => _cellValueSetters[e.RowIndex](0, e.Value);
                }
                else
                {
                    if (e.RowIndex != _rowBeingEdited)
                    {
                        _rowBeingEdited = e.RowIndex;
                        if (_addingNewRow = (_rowBeingEdited == _dataSourceToUse.Count))
                            _dataSourceToUse.Add(Activator.CreateInstance(_elementType));

                        _originalEditValues = new Dictionary<int, object>();
                        DirtyRow = Rows[e.RowIndex];
                    }

                    if (!_originalEditValues.ContainsKey(e.ColumnIndex))
                        _originalEditValues[e.ColumnIndex] = GetRealValue(e.ColumnIndex, e.RowIndex);
                    actuallyPushValue = () => _cellValueSetters[e.ColumnIndex](e.RowIndex, e.Value);
                }

                try
                {
                    actuallyPushValue();
                }
                catch (ArgumentException ex)
                {
                    var msg = e.Value == null || e.Value == DBNull.Value ?
                        "This column does not accept null values" : ex.Message;
                    MessageBox.Show(msg, "LINQPad", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            base.OnCellValuePushed(e);
        }

        /// <summary>
        /// Row marked as having pending changes. Changing it shrinks any row that
        /// AutoAdjustRowHeight expanded during editing.
        /// </summary>
        DataGridViewRow _dirtyRow;

        DataGridViewRow DirtyRow
        {
            get
            {
                return _dirtyRow;
            }
            set
            {
                if (_dirtyRow == value) return; // Avoid resize-on-leave effect, redundant calls

                if (_dirtyRow != null)
                {
                    try { ShrinkOldExpandedRow(); }
                    catch { }
                }

                _dirtyRow = value;
            }
        }

        /// <summary>
        /// Keeps the panel's dirty flag in step with the current cell and any pending row edit, and
        /// clears the status message on each change.
        /// </summary>
        protected override void OnCurrentCellDirtyStateChanged(EventArgs e)
        {
            GridPanel.ShowMessage(null);
            GridPanel.IsDirty = (_rowBeingEdited > -1 || IsCurrentCellDirty);

            if (GridPanel.IsDirty)
            {
                DirtyRow = CurrentRow;

                // HACK: Seems to be the only way of suppressing a visual glitch
                // (most noticable when fullrowselect is defined):
                SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
                CurrentRow.Selected = false;
            }
            else
            {
                DirtyRow = null;
            }

            base.OnCurrentCellDirtyStateChanged(e);
        }

        /// <summary>
        /// In list mode, keeps the row being edited selected when the current cell moves within it,
        /// and refreshes the panel's add and delete commands in editable grids. A move to the
        /// top-left cell while the grid is unfocused does not raise the base event.
        /// </summary>
        protected override void OnCurrentCellChanged(EventArgs e)
        {
            _suppressParseErrors = false;

            if (!_isDetail && CurrentRow != null && _rowBeingEdited == CurrentRow.Index && !CurrentRow.Selected)
                CurrentRow.Selected = true;

            if (!ReadOnly) GridPanel.UpdateAddDelete();
            if (CurrentCell != null && CurrentCell.RowIndex == 0 && CurrentCell.ColumnIndex == 0 && !Focused) return;

            base.OnCurrentCellChanged(e);
        }

        /// <summary>
        /// Ctrl+wheel scrolls horizontally: with a delta of 120 and a 14-pixel font, the offset
        /// moves by 120*14/50 = 33 pixels and never goes below 0. The base handler still runs
        /// afterwards.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (ModifierKeys == Keys.Control)
                HorizontalScrollingOffset = Math.Max(0, HorizontalScrollingOffset - e.Delta * Font.Height / 50);
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Ctrl+End goes to the new-row placeholder when adding is allowed, otherwise to the last
        /// row in column 0; the key is always consumed.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.End | Keys.Control))
            {
                if (AllowUserToAddRows)
                    AddRow();
                else
                    GotoLastRow(0);

                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Moves to the new-row position, in the first column that isn't read-only or else column
        /// 0.
        /// </summary>
        public void AddRow()
        {
            // Move to row below list, becomes there's no built-in new-row support:
            int firstEditableColIndex = Columns.GetFirstColumn(DataGridViewElementStates.None, DataGridViewElementStates.ReadOnly)?.Index ?? 0;
            GotoLastRow(firstEditableColIndex);
        }

        /// <summary>
        /// Setting CurrentCell throws InvalidOperationException when the grid refuses to change the
        /// current cell; the move is then dropped.
        /// </summary>
        void GotoLastRow(int colIndex)
        {
            try
            {
                CurrentCell = this[colIndex, NewRowIndex];
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Alt+G inserts a new Guid while a Guid cell is being edited. When Enter in an editable
        /// grid moves into the new-row placeholder, the cursor jumps to the first editable column.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == (Keys.Alt | Keys.G) && CanInsertGuid)
            {
                InsertGuid();
                return true;
            }

            var oldPos = CurrentCell?.RowIndex;
            var ret = base.ProcessDialogKey(keyData);
            var newPos = CurrentCell?.RowIndex;

            if (!ReadOnly && keyData == Keys.Enter && newPos == oldPos + 1 && newPos == NewRowIndex)
            {
                DataGridViewColumn col = Columns.GetFirstColumn(DataGridViewElementStates.None, DataGridViewElementStates.ReadOnly);
                if (col != null)
                {
                    try { CurrentCell = this[col.Index, CurrentCell.RowIndex]; }
                    catch { }
                }
            }

            return ret;
        }

        /// <summary>
        /// Deselects a row after a save or abandon unless the user is holding the left button on a
        /// row header, then switches back to column-header selection.
        /// </summary>
        private void ClearRowSelection(DataGridViewRow row)
        {
            if (row == null) return;

            if (row.Selected)
            {
                var mousePos = PointToClient(Control.MousePosition);

                if (MouseButtons != MouseButtons.Left ||
                    HitTest(mousePos.X, mousePos.Y).Type != DataGridViewHitTestType.RowHeader)
                {
                    row.Selected = false;
                    SelectionMode = DataGridViewSelectionMode.ColumnHeaderSelect;
                }
            }
        }

        protected override void OnUserAddedRow(DataGridViewRowEventArgs e)
        {
            base.OnUserAddedRow(e);
            GridPanel.UpdateAddDelete();
        }

        /// <summary>
        /// Editing a wrapping multiline string cell enables row resizing, so the row can be dragged
        /// taller.
        /// </summary>
        protected override void OnCellBeginEdit(DataGridViewCellCancelEventArgs e)
        {
            if (CurrentCell.Value is string && CurrentCell is MultilineCell && CurrentCell.OwningColumn.DefaultCellStyle.WrapMode == DataGridViewTriState.True)
                AllowUserToResizeRows = true;

            base.OnCellBeginEdit(e);
        }

        /// <summary>
        /// The editor must not inherit the null-cell look, so the null colour and italic font are
        /// replaced with normal ones. Multiline editors then size the row to their text.
        /// </summary>
        protected override void OnEditingControlShowing(DataGridViewEditingControlShowingEventArgs e)
        {
            base.OnEditingControlShowing(e);

            if (e.CellStyle.ForeColor == NullColor)
                e.CellStyle.ForeColor = Themer.IsDark ? Themer.WindowText : Color.Empty;

            if (e.CellStyle.Font != null && e.CellStyle.Font.Italic) e.CellStyle.Font = GridFont;

            if (e.Control is MultilineEditor me && me.Multiline)
                AutoAdjustRowHeight();
        }

        /// <summary>
        /// Widens the current column for short single-line text in a normal-height row, to the text
        /// width plus one font height, capped at 30 font heights plus one. The width it sets is
        /// stored in the column's Tag. Once the user changes the width so it no longer matches the
        /// Tag, the column is not widened again. Example: 14-pixel font, text measuring 600 pixels:
        /// min(420, 600) + 14 = 434.
        /// </summary>
        private void AutoAdjustRowWidth(string text)
        {
            var font = this.Font;

            if (text.Length > 1 && text.Length < 1000 && !text.Contains('\n') && CurrentRow.Height < font.Height * 2)
            {
                const int maxGrowth = 30;
                int newWidth = Math.Min(font.Height * maxGrowth, TextRenderer.MeasureText(text, font).Width) + font.Height;

                if (CurrentCell != null && CurrentCell.OwningColumn.Width < newWidth &&
                    (!(CurrentCell.OwningColumn.Tag is int) || (int)CurrentCell.OwningColumn.Tag == CurrentCell.OwningColumn.Width))
                    CurrentCell.OwningColumn.Tag = CurrentCell.OwningColumn.Width = newWidth;
            }
        }

        /// <summary>
        /// Grows the current row to fit the editor's text, up to 15 lines; taller text gets a
        /// vertical scrollbar instead. Text of 5000 characters or more is not measured and counts
        /// as full height. Rows two font heights or taller become top-aligned and resizable. In
        /// list mode the expanded row is remembered for ShrinkOldExpandedRow; in detail mode
        /// automatic row sizing is turned off instead.
        /// </summary>
        public void AutoAdjustRowHeight()
        {
            if (!(EditingControl is MultilineEditor me)) return;
            string text = me.Text;

            AutoAdjustRowWidth(text);

            var font = this.Font;

            if (text.Length > 1)
            {
                // Reliably allocates 15 lines of vertical space, even if some lines will be empty:
                var start = new Size(CurrentCell.OwningColumn.Width - 2, (font.Height * 15) + me.Margin.Top + me.Margin.Bottom);
                var measure = start;

                // Some Windows versions (?) crash if the max dimensions (or any component) reaches too much; this seems to be 100000
                if (text.Length < 5000)
                    measure = TextRenderer.MeasureText(text, font, start, TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);

                measure.Height += (me.Margin.Top + me.Margin.Bottom);

                bool show_vscroll = measure.Height >= start.Height;
                if (show_vscroll) measure.Height = start.Height;

                if (_normalRowHeight == 0) _normalRowHeight = CurrentRow.Height;

                if (CurrentRow.Height < measure.Height)
                {
                    if (!_isDetail) _expandedRow = CurrentRow; else AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                    CurrentRow.Height = measure.Height;
                }

                me.ScrollBars = show_vscroll ? ScrollBars.Vertical : ScrollBars.None;
            }

            if (CurrentRow.Height >= font.Height * 2)
            {
                CurrentRow.DefaultCellStyle.Alignment = DataGridViewContentAlignment.TopLeft;
                AllowUserToResizeRows = true;
            }
        }
        DataGridViewRow _expandedRow;

        /// <summary>
        /// Shrinks the row expanded during an edit to the smaller of 15 lines plus 6 pixels and its
        /// preferred height, plus 2 pixels. Rows under two font heights are left alone.
        /// </summary>
        private void ShrinkOldExpandedRow()
        {
            if (_expandedRow == null) return;
            var font = this.Font;

            if (_expandedRow.Height >= font.Height * 2)
            {
                var sizeTo = Math.Min(font.Height * 15 + 6, _expandedRow.GetPreferredHeight(_expandedRow.Index, DataGridViewAutoSizeRowMode.AllCells, true)) + 2;
                if (_expandedRow.Height > sizeTo)
                    _expandedRow.Height = sizeTo;
            }

            _expandedRow = null;
        }

        private bool IsCurrentRowExpanded
        {
            get
            {
                return CurrentRow != null && CurrentRow.DefaultCellStyle.WrapMode == DataGridViewTriState.True;
            }
        }

        protected override void OnCancelRowEdit(QuestionEventArgs e)
        {
            AbandonEdit();
        }

        /// <summary>
        /// Asks the adapter to start an edit session; returns false when there is no adapter.
        /// </summary>
        internal bool StartEditSession(IWin32Window owner) => _saveChangesAdapter?.StartEditSession(owner) ?? false;

        /// <summary>
        /// Restores every recorded original value of the pending row edit through the setters, then
        /// clears all edit state. Does nothing in read-only grids, without an adapter, or when no
        /// row edit is pending.
        /// </summary>
        internal void AbandonEdit()
        {
            if (ReadOnly || _saveChangesAdapter == null || _rowBeingEdited < 0) return;

            if (_originalEditValues?.Count > 0)
                foreach (var op in _originalEditValues)
                    _cellValueSetters[op.Key](_rowBeingEdited, op.Value);

            _originalEditValues = null;
            _rowBeingEdited = -1;
            _addingNewRow = false;
            DirtyRow = null;
            GridPanel.IsDirty = false;
            GridPanel.ShowMessage(null);

            if (!_isDetail) ClearRowSelection(CurrentRow);
        }

        Dictionary<int, object> _originalEditValues;
        int _rowBeingEdited = -1;
        int _normalRowHeight;
        bool _addingNewRow;

        /// <summary>
        /// Leaving a row saves it; a failed save cancels validation, so the user stays on the row.
        /// </summary>
        protected override void OnRowValidating(DataGridViewCellCancelEventArgs e)
        {
            if (!SaveChanges(e.RowIndex)) e.Cancel = true;
            base.OnRowValidating(e);
        }

        /// <summary>
        /// Saves the pending row edit through the adapter: a new row together with the parent
        /// source, or an edited row by itself. Returns true when there is nothing to save, and
        /// false after showing the error, which makes OnRowValidating keep the row. On success the
        /// edit state is cleared and the row repainted and deselected.
        /// </summary>
        internal bool SaveChanges(int row)
        {
            if (ReadOnly || _saveChangesAdapter == null || _rowBeingEdited < 0) return true;
            if (!_addingNewRow && (_originalEditValues == null || _originalEditValues.Count == 0)) return true;

            try
            {
                GridPanel.ShowMessage("Saving...");

                if (_addingNewRow)
                    _saveChangesAdapter.SaveNewRow(_customDataSource, _dataSourceToUse[_rowBeingEdited]);
                else
                    _saveChangesAdapter.SaveEditedRow(_dataSourceToUse[_rowBeingEdited]);

                GridPanel.ShowMessage(_addingNewRow ? "New row saved" : "Changes saved");
            }
            catch (Exception ex)
            {
                GridPanel.ShowMessage(null);
                MessageBox.Show(this, "Error saving changes: " + ex.GetBaseException().Message,
                    "LINQPad", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            _originalEditValues = null;
            _rowBeingEdited = -1;
            _addingNewRow = false;
            DirtyRow = null;
            GridPanel.IsDirty = false;

            InvalidateRow(row);
            ClearRowSelection(Rows[row]);

            return true;
        }

        /// <summary>
        /// Deletes the selected data rows through the adapter after a confirmation, then removes
        /// them from the list and lowers RowCount. The new-row placeholder and detail views are
        /// left alone. Cells outside the chosen rows are deselected, and the current cell is
        /// read-only while the dialog is open, then restored.
        /// </summary>
        internal void DeleteSelectedRows()
        {
            if (IsInNewRow) return;
            CancelEdit();
            CancelEdit();

            if (_isDetail) return;

            GridPanel.ShowMessage(null);

            // With no rows selected, the current row is used, unless it is the placeholder past
            // the end of the list.
            if (SelectedRows.Count == 0 && CurrentRow != null)
            {
                if (CurrentRow.Index >= _dataSourceToUse.Count) return;    // Avoid hoovering up the new row - no room for row headers
                SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
                CurrentRow.Selected = true;
            }

            var rowsToDelete = new HashSet<int>(SelectedRows.Cast<DataGridViewRow>().Where(r => r.Index < _dataSourceToUse.Count).Select(r => r.Index));
            if (rowsToDelete.Count == 0) return;

            foreach (DataGridViewCell c in SelectedCells)
                if (!rowsToDelete.Contains(c.RowIndex))
                    c.Selected = false;

            bool? original = null;
            if (CurrentCell != null)
            {
                original = CurrentCell.ReadOnly;
                CurrentCell.ReadOnly = true;
            }

            var answer = MessageBox.Show("Permanently delete " + rowsToDelete.Count + " row" + (rowsToDelete.Count > 1 ? "s" : "") + "?",
                "LINQPad", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

            if (original != null) CurrentCell.ReadOnly = original.Value;

            if (answer != DialogResult.Yes)
                return;

            var rows = rowsToDelete.Select(i => _dataSourceToUse[i]).ToArray();
            try
            {
                GridPanel.ShowMessage("Saving...");
                _saveChangesAdapter.DeleteRows(rows);
            }
            catch (Exception ex)
            {
                GridPanel.ShowMessage(null);
                MessageBox.Show(this, "Error: " + ex.GetBaseException().Message,
                    "LINQPad", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            GridPanel.ShowMessage(null);

            // Rows are removed by item reference, and only after the adapter succeeded; on failure
            // the list is unchanged.
            foreach (var row in rows) _dataSourceToUse.Remove(row);

            RowCount -= rows.Length;

            var cell = CurrentCell;
            CurrentCell = null;
            CurrentCell = cell;
        }

        /// <summary>
        /// Builds tooltips for unbound cells: XML text, strings only when cut off, True or False
        /// for bools, the full type name for other values, and "null" for nulls. Non-flex link
        /// cells get none. Tooltips over 1000 characters are cut to 1000 plus "...", and errors
        /// while reading leave an empty tooltip.
        /// </summary>
        protected override void OnCellToolTipTextNeeded(DataGridViewCellToolTipTextNeededEventArgs e)
        {
            if (!_isBound && e.ColumnIndex >= 0 && e.RowIndex >= 0)
            {
                try
                {
                    e.ToolTipText = "";

                    var cell = this[e.ColumnIndex, e.RowIndex];
                    if (cell is DataGridViewLinkCell && !(cell is FlexLinkCell)) return;

                    var val = GetRealValue(e.ColumnIndex, e.RowIndex);

                    if (val is System.Xml.Linq.XContainer) e.ToolTipText = val.ToString();
                    else if (val is string)
                    {
                        if (cell.PreferredSize.Width > cell.Size.Width) e.ToolTipText = (string)val;
                    }
                    else if (val is bool && (bool)val) e.ToolTipText = "True";
                    else if (val is bool && !(bool)val) e.ToolTipText = "False";
                    else if (val != null) e.ToolTipText = val.GetType().FullName;
                    else e.ToolTipText = "null";
                }
                catch
                {
                }
            }

            if (e.ToolTipText.Length > 1000) e.ToolTipText = e.ToolTipText.Substring(0, 1000) + "...";

            base.OnCellToolTipTextNeeded(e);
        }

        /// <summary>
        /// In detail mode the row picks the member delegate and the item is always index 0; in list
        /// mode the column picks the delegate and the row picks the item.
        /// </summary>
        object GetRawValue(int col, int row) => _isDetail ? _cellValueGetters[row](0) : _cellValueGetters[col](row);

        /// <summary>
        /// Reads a cell value and resolves wrappers. A Highlight colours the cell. IWithDumpOptions
        /// values are returned as-is when asked to preserve them. Other single-content graph nodes
        /// in link cells are unwrapped. A DumpContainer yields its current content, and with
        /// subscribeDumpContainer the cell is repainted whenever that content changes.
        /// </summary>
        object GetRealValue(int col, int row, bool subscribeDumpContainer = false, bool preserveDumpOptionsPresenter = false)
        {
            var value = GetRawValue(col, row);
            if (value is LINQPad.ObjectGraph.Highlight h &&
                GetColorFromHighlight(h) is Color color) this[col, row].Style.BackColor = color;


            if (preserveDumpOptionsPresenter && value is IWithDumpOptions) return value;
            if (!(value is DumpContainer || value is Hyperlinq) && value is LINQPad.ObjectGraph.ISingleMetaGraphNodeGen && this[col, row] is DataGridViewLinkCell) value = ((LINQPad.ObjectGraph.ISingleMetaGraphNodeGen)value).GetContent();

            if (value is DumpContainer dc)
            {
                // Each container is subscribed once per grid, and the stored action removes the
                // handler again in ClearDumpContainers. Errors while repainting are ignored.
                if (subscribeDumpContainer && !_dumpContainers.ContainsKey(dc))
                {
                    var cell = this[col, row];
                    var eh = new EventHandler((a, b) => { try { InvalidateCell(cell); } catch { } });
                    _dumpContainers[dc] = () => dc.ContentChanged -= eh;
                    dc.ContentChanged += eh;
                }

                return dc.Content;
            }

            return value;
        }

        Dictionary<DumpContainer, Action> _dumpContainers = new Dictionary<DumpContainer, Action>();

        /// <summary>
        /// Turns edited text into the member's type. Hex text becomes byte[], or a LINQ Binary
        /// built from those bytes. Integers and reals, nullable or not, are parsed with
        /// NumberStyles.Any in the invariant or current culture as configured. A FormatException
        /// shows a panel message and suppresses the grid's own data-error message; other
        /// exceptions, such as OverflowException, are not caught here.
        /// </summary>
        protected override void OnCellParsing(DataGridViewCellParsingEventArgs e)
        {
            try
            {
                if (e.Value is string && e.DesiredType == typeof(byte[]))
                {
                    e.Value = ParseByteArray(e.Value.ToString());
                    e.ParsingApplied = true;
                }
                else if (e.Value is string && e.DesiredType.FullName == "System.Data.Linq.Binary")
                {
                    e.Value = Activator.CreateInstance(e.DesiredType, ParseByteArray(e.Value.ToString()));
                    e.ParsingApplied = true;
                }
                else
                {
                    string str = e.Value as string;

                    if (str != null && new[] { typeof(int), typeof(uint), typeof(long), typeof(ulong) }.Contains(TypeUtil.CollapseNullable(e.DesiredType)))
                    {
                        NumberStyles styles = NumberStyles.Any;
                        var culture = _useInvariantCultureForNumbers ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.CurrentCulture;

                        if (e.DesiredType == typeof(int) || e.DesiredType == typeof(int?))
                            e.Value = int.Parse(str, styles, culture);
                        else if (e.DesiredType == typeof(uint) || e.DesiredType == typeof(uint?))
                            e.Value = uint.Parse(str, styles, culture);
                        else if (e.DesiredType == typeof(long) || e.DesiredType == typeof(long?))
                            e.Value = long.Parse(str, styles, culture);
                        else
                            e.Value = ulong.Parse(str, styles, culture);

                        e.ParsingApplied = true;
                    }
                    else
                    {
                        if (str != null && new[] { typeof(float), typeof(double), typeof(decimal) }.Contains(TypeUtil.CollapseNullable(e.DesiredType)))
                        {
                            NumberStyles styles = NumberStyles.Any;
                            var culture = _useInvariantCultureForNumbers ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.CurrentCulture;

                            if (e.DesiredType == typeof(float) || e.DesiredType == typeof(float?))
                                e.Value = float.Parse(str, styles, culture);
                            else if (e.DesiredType == typeof(double) || e.DesiredType == typeof(double?))
                                e.Value = double.Parse(str, styles, culture);
                            else
                                e.Value = decimal.Parse(str, styles, culture);

                            e.ParsingApplied = true;
                        }
                    }
                }

            }
            catch (FormatException)
            {
                GridPanel.ShowMessage("Invalid hexadecimal number");
                e.ParsingApplied = true;
                _suppressParseErrors = true;
            }

            base.OnCellParsing(e);
        }

        bool _inExport;

        /// <summary>
        /// Formats each cell for display. Nulls get the null colour and italic font. Bytes and
        /// Binary become hex: 1000 bytes when read-only, MaxEditableLength/2 when editable. Dates,
        /// times and numbers use the dump format strings or the invariant culture, but integers in
        /// key columns (per ObjectNode.IsKey) keep default formatting. After base formatting, a
        /// remaining composite value in an unbound grid shows as an array caption, a type name or
        /// its ToString text.
        /// </summary>
        protected override void OnCellFormatting(DataGridViewCellFormattingEventArgs e)
        {
            var fc = e.Value == null ? NullColor : Themer.IsDark ? Themer.WindowText : Color.Empty;
            var ff = e.Value == null ? GridItalicFont : GridFont;

            if (e.CellStyle.ForeColor != fc) e.CellStyle.ForeColor = fc;
            if (e.CellStyle.Font != ff) e.CellStyle.Font = ff;

            if (e.Value is byte[] && e.DesiredType == typeof(string))
            {
                e.FormattingApplied = true;
                var bytes = (byte[])e.Value;
                e.Value = FormatByteArray(bytes, (ReadOnly ? 1000 : MaxEditableLength / 2), ReadOnly);
            }
            else if (e.Value?.GetType().FullName == "System.Data.Linq.Binary" && e.DesiredType == typeof(string))
            {
                e.FormattingApplied = true;
                byte[] bytes = ((IEnumerable)((dynamic)e.Value).ToArray()).Cast<byte>().ToArray();
                e.Value = FormatByteArray(bytes, (ReadOnly ? 1000 : MaxEditableLength / 2), ReadOnly);
            }
            else if (e.Value is DateTime && e.DesiredType == typeof(string) && !string.IsNullOrEmpty(_formatStrings.DateTime))
            {
                e.FormattingApplied = true;

                // Anything we can't parse has to show as a string:
                if (!ReadOnly && !IsDateTimeFormatStringParsable(_formatStrings.DateTime))
                    e.Value = ((DateTime)e.Value).ToString("yyyy-MM-dd HH:mm:ss");
                else
                    e.Value = ((DateTime)e.Value).ToString(_formatStrings.DateTime);
            }
            else if (e.Value is DateTimeOffset && e.DesiredType == typeof(string) && !string.IsNullOrEmpty(_formatStrings.DateTimeOffset))
            {
                e.FormattingApplied = true;

                // Anything we can't parse has to show as a string:
                if (!ReadOnly && !IsDateTimeFormatStringParsable(_formatStrings.DateTimeOffset))
                    e.Value = ((DateTimeOffset)e.Value).ToString("yyyy-MM-dd HH:mm:ss zzz");
                else
                    e.Value = ((DateTimeOffset)e.Value).ToString(_formatStrings.DateTimeOffset);
            }
            else if ((e.Value is int || e.Value is uint || e.Value is long || e.Value is ulong) && e.DesiredType == typeof(string) &&
                     !LINQPad.ObjectGraph.ObjectNode.IsKey(Columns[e.ColumnIndex].HeaderText, e.Value.GetType()) &&
                     (!string.IsNullOrEmpty(_formatStrings.IntegralNumber) || _useInvariantCultureForNumbers))
            {
                e.FormattingApplied = true;
                e.Value = ((IFormattable)e.Value).ToString(_formatStrings.IntegralNumber, _useInvariantCultureForNumbers ? System.Globalization.CultureInfo.InvariantCulture : null);
            }
            else if ((e.Value is float || e.Value is double || e.Value is decimal) && e.DesiredType == typeof(string) &&
                     (!string.IsNullOrEmpty(_formatStrings.RealNumber) || _useInvariantCultureForNumbers))
            {
                e.FormattingApplied = true;
                e.Value = ((IFormattable)e.Value).ToString(_formatStrings.RealNumber, _useInvariantCultureForNumbers ? System.Globalization.CultureInfo.InvariantCulture : null);
            }
            else if (e.DesiredType == typeof(string) && !string.IsNullOrEmpty(_formatStrings.DateOnly)
					&& (e.Value == null ? null : TypeUtil.CollapseNullable(e.Value.GetType())) == TypeUtil.DateOnlyType)
            {
                e.FormattingApplied = true;
                // Editable grids fall back to yyyy-MM-dd when the chosen format cannot be parsed
                // back; read-only grids always use the chosen format.
                var format = ReadOnly || IsDateOnlyFormatStringParsable(_formatStrings.DateOnly) ? _formatStrings.DateOnly : "yyyy-MM-dd";
                e.Value = string.Format("{0:" + format + "}", e.Value);
            }
            else if (e.DesiredType == typeof(string) && !string.IsNullOrEmpty(_formatStrings.TimeOnly)
					&& (e.Value == null ? null : TypeUtil.CollapseNullable(e.Value.GetType())) == TypeUtil.TimeOnlyType)
            {
                e.FormattingApplied = true;
                var format = ReadOnly || IsTimeOnlyFormatStringParsable(_formatStrings.TimeOnly) ? _formatStrings.TimeOnly : "HH:mm:ss";
                e.Value = string.Format("{0:" + format + "}", e.Value);
            }


            base.OnCellFormatting(e);

            if (!_isBound && e.Value != null && !TypeUtil.IsSimple(e.Value.GetType(), false, false))
            {
                // Arrays show their element type and length, e.g. "String[4]"; types that don't
                // override ToString show their reduced type name.
                if (e.Value is Array)
                    e.Value = ReduceType(e.Value.GetType().GetElementType(), false).Name + "[" + ((System.Collections.ICollection)e.Value).Count + "]";
                else if (AvoidToString(e.Value.GetType()))
                    e.Value = (ReduceType(e.Value.GetType(), false).Name);
                else if (e.Value.GetType().GetMethod("ToString", Type.EmptyTypes) is MethodInfo meth && meth.DeclaringType == typeof(object))
                    e.Value = ReduceType(e.Value.GetType(), false).Name;
                else
                    e.Value = e.Value.ToString();

                e.FormattingApplied = true;
            }

            // Exports flatten line breaks, so each record stays on one line of CSV or HTML text.
            if (_inExport && e.Value is string s && (s.Contains('\r') || s.Contains('\n')))
                e.Value = s.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Format strings that an edited value can be parsed back from: empty, starting with
        /// yyyy-MM-dd HH:mm:ss, or one of the listed single-letter standard specifiers. Any other
        /// format makes an editable grid show the fixed pattern instead.
        /// </summary>
        private bool IsDateTimeFormatStringParsable(string format)
        {
            if (string.IsNullOrEmpty(format)) return true;
            if (format.StartsWith("yyyy-MM-dd HH:mm:ss")) return true;
            if (format.Length == 1 && "dDfFgGoOsuU".Contains(format)) return true;
            return false;
        }

        /// <summary>
        /// Same rule for DateOnly: empty, exactly yyyy-MM-dd, or one of the d, D, o and O
        /// specifiers.
        /// </summary>
        private bool IsDateOnlyFormatStringParsable(string format)
        {
            if (string.IsNullOrEmpty(format)) return true;
            if (format == "yyyy-MM-dd") return true;
            if (format.Length == 1 && "dDoO".Contains(format)) return true;
            return false;
        }

        /// <summary>
        /// Same rule for TimeOnly: empty, starting with HH:mm:ss, or the o or O specifier.
        /// </summary>
        private bool IsTimeOnlyFormatStringParsable(string format)
        {
            if (string.IsNullOrEmpty(format)) return true;
            if (format.StartsWith("HH:mm:ss")) return true;
            if (format.Length == 1 && "oO".Contains(format)) return true;
            return false;
        }

        /// <summary>
        /// Index of the last sorted column and whether that sort was descending; both are reset
        /// whenever the source changes.
        /// </summary>
        int _lastColumnSortIndex = -1;
        bool _lastDescending;

        /// <summary>
        /// Adjusts columns generated by data binding. Image columns become text columns, nullable
        /// bool columns become three-state check boxes, and columns of excluded or non-included
        /// members are removed. Replacement columns raise this event again but match neither
        /// replacement condition. Every kept column gets the header menu.
        /// </summary>
        protected override void OnColumnAdded(DataGridViewColumnEventArgs e)
        {
            e.Column.FillWeight = 25;

            var tableSource = DataSource as System.Data.DataTable;

            // Bind Data - Convert Image columns to text
            if (_isBound && e.Column is DataGridViewImageColumn)
            {
                var col = e.Column;
                Columns.Remove(e.Column);
                var textCol = new CustomDataGridViewTextBoxColumn() { DataPropertyName = col.DataPropertyName, HeaderText = col.HeaderText };
                textCol.HeaderCell.ContextMenuStrip = _headerContextMenu;
                Columns.Add(textCol);
            }
            else if (_isBound && e.Column is DataGridViewCheckBoxColumn && !(e.Column is CustomDataGridViewCheckBoxColumn) && tableSource != null && tableSource.Columns.Count > e.Column.Index && tableSource.Columns[e.Column.Index].DataType == typeof(bool) &&
                     tableSource.Columns[e.Column.Index].AllowDBNull)
            {
                var col = e.Column;
                Columns.Remove(e.Column);
                var cbCol = new CustomDataGridViewCheckBoxColumn(true) { DataPropertyName = col.DataPropertyName, HeaderText = col.HeaderText };
                cbCol.HeaderCell.ContextMenuStrip = _headerContextMenu;
                cbCol.ThreeState = true;
                Columns.Add(cbCol);
            }
            else if (_isBound && tableSource != null && !ShouldInclude(e.Column.DataPropertyName, false, true))
            {
                Columns.Remove(e.Column);
            }
            else
            {
                e.Column.HeaderCell.ContextMenuStrip = _headerContextMenu;
                base.OnColumnAdded(e);
            }
        }

        /// <summary>
        /// Data errors appear as a panel message unless OnCellParsing has already shown one. The
        /// base handler is always told not to show its dialog.
        /// </summary>
        protected override void OnDataError(bool displayErrorDialogIfNoHandler, DataGridViewDataErrorEventArgs e)
        {
            if (!_suppressParseErrors)
                GridPanel.ShowMessage(e.Exception.Message);

            base.OnDataError(false, e);
        }

        #region Editing

        /// <summary>
        /// True only while a Guid or Guid? cell is in edit mode.
        /// </summary>
        internal bool CanInsertGuid
        {
            get
            {
                return CurrentCell != null && IsCurrentCellInEditMode
                    && (typeof(Guid).IsAssignableFrom(CurrentCell.ValueType) ||
                        (CurrentCell.ValueType.IsGenericType && Nullable.GetUnderlyingType(CurrentCell.ValueType) == typeof(Guid)));
            }
        }

        /// <summary>
        /// Puts a new Guid into the active editor as if it were typed: the column widens to fit,
        /// the editor is marked changed and the cell dirty, so the value is committed like a normal
        /// edit.
        /// </summary>
        internal void InsertGuid()
        {
            if (!CanInsertGuid) return;
            string editedValue = Guid.NewGuid().ToString();
            AutoAdjustRowWidth(editedValue);

            var control = (IDataGridViewEditingControl)EditingControl;
            control.EditingControlFormattedValue = editedValue;
            control.EditingControlValueChanged = true;
            control.PrepareEditingControlForEdit(true);
            NotifyCurrentCellDirty(true);
        }


        /// <summary>
        /// When the grid becomes editable, read-only columns (or detail rows) are shaded, and
        /// editing starts as soon as a cell is entered. The shading is not removed if ReadOnly is
        /// set back.
        /// </summary>
        protected override void OnReadOnlyChanged(EventArgs e)
        {
            if (!ReadOnly)
            {
                if (_isDetail)
                {
                    foreach (DataGridViewRow row in Rows)
                        if (row.ReadOnly)
                            row.DefaultCellStyle.BackColor = Themer.IsForcedDark ? Color.FromArgb(100, 100, 100) : Themer.ControlLight;
                }
                else
                {
                    foreach (DataGridViewColumn col in Columns)
                        if (col.ReadOnly)
                            col.DefaultCellStyle.BackColor = Themer.IsForcedDark ? Color.FromArgb(100, 100, 100) : Themer.ControlLight;
                }

                EditMode = DataGridViewEditMode.EditOnEnter;
            }

            base.OnReadOnlyChanged(e);
        }
        #endregion

        #region Column Header ContextMenu

        /// <summary>
        /// Header menu with expand, freeze and unfreeze items plus the shared alphabetise and
        /// private-member items. On opening, unfreeze is enabled if any column is frozen. Expand is
        /// enabled only for a right-clicked link column whose type overrides ToString and is not
        /// Uri, Hyperlinq or Binary.
        /// </summary>
        private ContextMenuStrip CreateColumnHeaderContextMenu()
        {
            var menu = new ContextMenuStrip()
            {
                Renderer = new FixedToolStripSystemRenderer()
            };

            var expand = menu.Items.Add("Expand hyperlinks in this column", null, (sender, args) => ExpandColumn());
            menu.Items.Add("-");

            menu.Items.Add("Freeze column", null, (sender, args) => FreezeColumn());
            var unfreeze = menu.Items.Add("Unfreeze columns", null, (sender, args) => UnfreezeColumns());

            menu.Opened += (a, b) =>
            {
                unfreeze.Enabled = Columns.Cast<DataGridViewColumn>().Any(c => c.Frozen);

                if (_lastColumnRightClicked < Columns.Count)
                {
                    var col = Columns[_lastColumnRightClicked];

                    expand.Enabled = false;

                    if (col is DataGridViewLinkColumn && col.ValueType != null)
                    {
                        if (col.ValueType != typeof(Uri) && col.ValueType != typeof(Hyperlinq) &&
                            col.ValueType.FullName != "System.Data.Linq.Binary")
                            if (col.ValueType.GetMethod("ToString", Type.EmptyTypes) is MethodInfo meth && meth.DeclaringType != typeof(object))
                                expand.Enabled = true;
                    }
                }
            };

            AddAlphabetizeColumnsMenuItem(menu);
            AddShowPrivateMenuItem(menu);
            return menu;
        }

        /// <summary>
        /// Marks the right-clicked column as expanded so its lazy cells show real values, then
        /// repaints and resizes it.
        /// </summary>
        void ExpandColumn()
        {
            if (_lastColumnRightClicked >= Columns.Count) return;

            var col = Columns[_lastColumnRightClicked];
            if (col == null) return;

            _expandedColumns.Add(col);
            InvalidateColumn(col.Index);
            AutoResizeColumn(col.Index, DataGridViewAutoSizeColumnMode.DisplayedCells);
        }

        /// <summary>
        /// Freezes the right-clicked column; the DataGridView also freezes the columns to its left.
        /// </summary>
        void FreezeColumn()
        {
            if (_lastColumnRightClicked >= Columns.Count) return;

            var col = Columns[_lastColumnRightClicked];
            if (col == null) return;

            col.Frozen = true;
        }

        void UnfreezeColumns()
        {
            foreach (DataGridViewColumn col in Columns) col.Frozen = false;
        }

        int _lastColumnRightClicked;


        #endregion

        #region Cell ContextMenu

        /// <summary>
        /// Cell menu: copy selection always; in list mode, also opening the grid, the selection, or
        /// the selection with headers as a spreadsheet, and export to spreadsheet, CSV and HTML
        /// files. The alphabetise and private-member items follow for unbound grids.
        /// </summary>
        private ContextMenuStrip CreateCellContextMenu()
        {
            var menu = new ContextMenuStrip()
            {
                Renderer = new FixedToolStripSystemRenderer()
            };

            menu.Items.Add("Copy selection", null, (a, b) => { var dob = GetClipboardContent(); if (dob != null) Clipboard.SetDataObject(dob, true); });

            if (!_isDetail)
            {
                menu.Items.Add("-");

                menu.Items.Add("Open in Excel", null, (sender, args) => OpenInExcel(true));

                menu.Items.Add("Open selected cells in Excel", null, (sender, args) => OpenInExcel(false));
                menu.Items.Add("Open selected cells in Excel with headers", null, (sender, args) => OpenInExcel(false, true));

                menu.Items.Add("-");

                menu.Items.Add("Export to Excel file", null, (sender, args) => ExportToExcelFile());
                menu.Items.Add("Export to CSV file", null, (sender, args) => ExportToFile("Csv"));
                menu.Items.Add("Export to HTML file", null, (sender, args) => ExportToFile("HTML Format"));
            }

            AddAlphabetizeColumnsMenuItem(menu);
            AddShowPrivateMenuItem(menu);
            return menu;
        }

        /// <summary>
        /// This item is only added for non-bound grids; it changes the static default so later grids
        /// start the same way.
        /// </summary>
        private void AddAlphabetizeColumnsMenuItem(ContextMenuStrip menu)
        {
            if (_isBound) return;

            menu.Items.Add("-");
            menu.Items.Add("Show columns in alphabetical order",
                           null,
                           (a, b) =>
                           {
                               // Populate rebuilds every column in the new order; the check mark
                               // is refreshed each time the menu opens.
                               _alphabetizeColumns = _lastAlphabetizeColumns = !_alphabetizeColumns;
                               Populate();
                           }).Name = "alphebetize";

            menu.Opening += (sender, args) =>
            {
                var item = ((ContextMenuStrip)sender).Items.Find("alphebetize", false)[0] as ToolStripMenuItem;
                item.Checked = _alphabetizeColumns;
            };
        }

        /// <summary>
        /// Toggles the display of non-public members and rebuilds the columns. The item's text is
        /// set each time the menu opens, and the item is enabled only while the grid is read-only.
        /// </summary>
        private void AddShowPrivateMenuItem(ContextMenuStrip menu)
        {
            if (_isBound) return;

            menu.Items.Add("-");
            menu.Items.Add(" ",
                           null,
                           (a, b) =>
                           {
                               _showPrivateMembers = !_showPrivateMembers;
                               Populate();
                           }).Name = "ShowPrivate";

            menu.Opening += (sender, args) =>
            {
                var item = ((ContextMenuStrip)sender).Items.Find("ShowPrivate", false)[0];
                item.Enabled = ReadOnly;
                item.Text = (_showPrivateMembers ? "Hide" : "Show") + " private fields and properties";
            };
        }

        /// <summary>
        /// Exports the whole grid in a clipboard format ("Csv" or "HTML Format") and writes the
        /// text where the user chooses; write failures appear in a message box.
        /// </summary>
        private void ExportToFile(string format, bool forceHeaders = false)
        {
            var finalValue = GetExportedContent(true, forceHeaders, format);
            if (finalValue == null) return;

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Save Results";
                dialog.DefaultExt = format == "Csv" ? "csv" : "html";
                dialog.Filter = format == "Csv" ? "CSV files (*.csv)|*.csv" : "HTML files (*.html)|*.html";
                if (dialog.ShowDialog() == DialogResult.OK)
                    if (!string.IsNullOrEmpty(dialog.FileName))
                    {
                        try
                        {
                            Retry.WriteAllText(dialog.FileName, finalValue);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Cannot write file: " + ex.Message);
                        }
                    }
            }
        }

        /// <summary>
        /// Produces export text through the grid's own clipboard support. For the whole grid, every
        /// non-link column is selected, so link columns are left out. Nulls export as empty text
        /// and line breaks are flattened during the copy. The null text and copy mode are restored
        /// afterwards, and bound grids get row-header selection and automatic sorting. HTML data
        /// has everything before &lt;HTML&gt; cut off and gains a UTF-8 charset meta tag.
        /// </summary>
        string GetExportedContent(bool wholeGrid, bool forceHeaders, string format)
        {
            ClipboardCopyMode = forceHeaders ? DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText : DataGridViewClipboardCopyMode.EnableWithAutoHeaderText;

            if (wholeGrid)
            {
                if (_isBound)
                    foreach (DataGridViewColumn col in Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;

                SelectionMode = DataGridViewSelectionMode.ColumnHeaderSelect;
                foreach (DataGridViewColumn col in Columns)
                    if (!(col is DataGridViewLinkColumn))
                        col.Selected = true;
            }

            object val;
            string export;
            object origNullValue = "";

            try
            {
                _inExport = true;
                origNullValue = DefaultCellStyle.NullValue;
                DefaultCellStyle.NullValue = "";
                var dob = GetClipboardContent();
                if (dob == null) return null;
                val = dob.GetData(format);
            }
            finally
            {
                _inExport = false;
                DefaultCellStyle.NullValue = origNullValue;
                if (wholeGrid && _isBound)
                {
                    SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
                    foreach (DataGridViewColumn col in Columns) col.SortMode = DataGridViewColumnSortMode.Automatic;
                }

                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithAutoHeaderText;
            }

            export = val as string;
            if (export == null)
            {
                // Non-string clipboard data is expected as a MemoryStream and read from its start.
                var stream = (MemoryStream)val;
                stream.Position = 0;
                export = new StreamReader(stream).ReadToEnd();
                string upperExport = export.ToUpperInvariant();

                if (upperExport.Contains("<HTML>") && !upperExport.StartsWithOrdinal("<HTML>"))
                    export = export.Substring(upperExport.IndexOfOrdinal("<HTML>"));	// Remove clipboard headers from HTML export

                if (export.StartsWith("<HTML>", StringComparison.OrdinalIgnoreCase)) export = "<HTML><HEAD>" +
                        "<meta http-equiv='Content-Type' content='text/html;charset=utf-8' /></HEAD>" + export.Substring(6);
            }

            return export;
        }

        /// <summary>
        /// Opens the whole grid, or the selection, as a spreadsheet worksheet.
        /// </summary>
        private void OpenInExcel(bool wholeGrid, bool withHeaders = false)
        {
            ToExcel(wholeGrid, withHeaders).Open();
        }

        /// <summary>
        /// Saves the whole grid with headers as an xlsx file where the user chooses; write failures
        /// appear in a message box.
        /// </summary>
        private void ExportToExcelFile()
        {
            var ws = ToExcel(true, true);

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Save Results";
                dialog.DefaultExt = "xlsx";
                dialog.Filter = "Excel files (*.xlsx)|*.xlsx";

                if (dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(dialog.FileName))
                    try { ws.Save(dialog.FileName); }
                    catch (Exception ex) { MessageBox.Show("Cannot write file: " + ex.Message); }
            }
        }

        /// <summary>
        /// Builds a worksheet from the whole grid or from the bounding rectangle of the selected
        /// cells. Only columns with a header and a simple or IMetaObject value type are included.
        /// Headers are written when asked for and always for the whole grid. The whole-grid upper
        /// bounds are int.MaxValue - 1, so maxRow - minRow + 1 stays within int. Example: a
        /// selection spanning rows 2 to 4 exports those three rows of the qualifying columns.
        /// </summary>
        private Spreadsheet.Worksheet ToExcel(bool wholeGrid, bool withHeaders = false)
        {
            int minCol = wholeGrid ? 0 : SelectedCells.OfType<DataGridViewCell>().Min(c => c.ColumnIndex);
            int maxCol = wholeGrid ? int.MaxValue - 1 : SelectedCells.OfType<DataGridViewCell>().Max(c => c.ColumnIndex);
            int minRow = wholeGrid ? 0 : SelectedCells.OfType<DataGridViewCell>().Min(c => c.RowIndex);
            int maxRow = wholeGrid ? int.MaxValue - 1 : SelectedCells.OfType<DataGridViewCell>().Max(c => c.RowIndex);

            var colsToExport = Columns.OfType<DataGridViewColumn>()
                                      .Where(c => c.Index >= minCol && c.Index <= maxCol &&
                                             c.HeaderText.Length > 0 &&
                                             (TypeUtil.IsSimple(c.ValueType, false, false) || typeof(Util.IMetaObject).IsAssignableFrom(c.ValueType))).ToArray();
            var headers = withHeaders || wholeGrid ? colsToExport.Select(f => f.HeaderText).ToArray() : null;

            var select = Rows.OfType<DataGridViewRow>()
                                  .Skip(minRow).Take(maxRow - minRow + 1)
                                  .Select((row, rowIndex) => colsToExport.Select(col =>
                                  	TabularDataSource.StripMeta (this[col.Index, rowIndex + minRow].Value)).ToArray());

            var dataSource = new TabularDataSource(headers, select);

            return Spreadsheet.Worksheet.FromData(dataSource, sheetName: null, treatFirstRowAsHeaders: headers != null);
        }

        #endregion


        // Because of that buggy Drawing.Accessiblity.MSAA* stuff, we need to inhibit the grid's default AccessibilityObject on Wine.
        protected override AccessibleObject CreateAccessibilityInstance() =>
            Settings.IsWine ? null : base.CreateAccessibilityInstance();
    }
}
