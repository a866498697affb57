using System;
using System.Drawing;
using System.Text;
using System.Collections;
using System.ComponentModel;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.SyntaxEditor.Addons.PlainText;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Base class for syntax languages.
	/// </summary>
	[Editor("QuaneniaSoftware.SyntaxEditor.Design.SyntaxLanguageEditor, QuaneniaSoftware.SyntaxEditor.WinForms.Design", typeof(System.Drawing.Design.UITypeEditor))]
	[TypeConverter(typeof(QuaneniaSoftware.ComponentModel.GenericExpandableNullableObjectConverter))]
	public abstract class SyntaxLanguage : LogicalTreeNodeBase, IComponent, IKeyedLogicalTreeNode {

		private AutomaticOutliningBehavior	automaticOutliningBehavior;
		private AutoReplaceEntryCollection	autoReplace;
		private Color						backColor					= Color.Empty;
		private SyntaxLanguageCollection	childLanguages;
		private ILexicalState				defaultLexicalState;
		private bool						errorDisplayEnabled;
		private string						exampleText;
		private HighlightingStyleCollection	highlightingStyles;
		private bool						isUpdating;
		private string						key;
		private LexicalStateCollection		lexicalStates;
		private string						lineCommentDelimiter;
		private SyntaxLanguagePropertyCollection properties;
		private ISite						site;
		private object						tag;
		private TriggerCollection			triggers;
		private int							userInterfaceUpdateDelay	= 1000;

		/// <summary>
		/// Occurs when a property value on the <see cref="SyntaxLanguage"/> changes.
		/// </summary>
		public event SyntaxLanguageEventHandler Changed;

		/// <summary>
		/// Initializes a new instance of the <see cref="SyntaxLanguage"/> class.
		/// </summary>
		/// <param name="key">The key.</param>
		public SyntaxLanguage(string key) {
			// The key is stored as given; nothing here checks it for null or uniqueness, and
			// SetKey can replace it later.
			this.key = key;
			autoReplace = new AutoReplaceEntryCollection();
			// Child collections are created with this language as owner, except the auto-replace
			// and property collections, which take no owner.
			childLanguages = new SyntaxLanguageCollection(this);
			highlightingStyles = new HighlightingStyleCollection(this);
			// The lexical state collection is owned by this language; AddChildLanguages walks it
			// to find the languages that transitions lead into.
			lexicalStates = new LexicalStateCollection(this, true);
			properties = new SyntaxLanguagePropertyCollection();
			triggers = new TriggerCollection(this);

			// The defaults are applied through the virtual Reset methods, so an override in a
			// derived class runs before the derived constructor body has run.
			ResetAutomaticOutliningBehavior();
			ResetLineCommentDelimiter();
			ResetErrorDisplayEnabled();
		}

		/// <summary>
		/// Removes the syntax error indicators from the document.
		/// </summary>
		/// <param name="document">The source document.</param>
		private void ClearSyntaxErrors(Document document) {
			// A null document, or one without span indicator layers, is skipped silently, so this
			// can run before a document is fully set up.
			if (document != null) {
				SpanIndicatorLayerCollection coll = document.SpanIndicatorLayers;
				if (coll != null) {
					// Lookup and removal share the collection's lock, so another thread cannot add
					// or replace the "Syntax error" layer between the two steps.
					lock (coll.SyncRoot) {
						SpanIndicatorLayer layer = coll["Syntax error"];
						if (layer != null) 
							coll.Remove(layer);
					}
				}
			}
		}

		/// <summary>
		/// Displays the syntax error indicators, if required.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		private void DisplaySyntaxErrors(SyntaxEditor syntaxEditor) {
			// Only parse data that implements ICompilationUnit supplies errors; with any other
			// parse data, or none, nothing is shown or removed.
			IList errors = null;
			if (syntaxEditor.Document.SemanticParseData is ICompilationUnit)
				errors = ((ICompilationUnit)syntaxEditor.Document.SemanticParseData).SyntaxErrors;

			if (errors != null) {
				// The layer lookup, creation and filling all run under the layer collection's
				// lock, so the hover handler never sees a half-filled layer.
				lock (syntaxEditor.Document.SpanIndicatorLayers.SyncRoot) {
					SpanIndicatorLayer layer = syntaxEditor.Document.SpanIndicatorLayers["Syntax error"];

					// A new layer is made only when there is something to show; 900 is passed as
					// the second argument of the layer constructor.
					if ((layer == null) && (errors.Count > 0)) {
						layer = new SpanIndicatorLayer("Syntax error", 900);
						syntaxEditor.Document.SpanIndicatorLayers.Add(layer);
					}
					else if (layer != null) {
						// An existing layer is taken as current and left alone.
						// RaiseOnDocumentSemanticParseDataChanged removes it first, so a new parse
						// result gets a freshly built layer.
						if (errors.Count == 0)
							syntaxEditor.Document.SpanIndicatorLayers.Remove(layer);
						else return;
					}

					// After an empty error list removes the layer, this block is skipped and layer
					// stays null, so it is never locked or filled.
					if (errors.Count > 0) {
						lock (layer.SyncRoot) {

							SyntaxError error;
							for (int i = 0; i < errors.Count; i++) {
								error = (SyntaxError)errors[i];
								// Zero-length errors get no indicator, because an empty range has
								// nothing to mark or hover over.
								if (!error.TextRange.IsZeroLength) {

									// Get count of duplicates
									int dupCount = 0;
									// Only errors that directly follow this one with the same
									// range count as duplicates; the scan stops at the first
									// different range, so equal ranges separated by other errors
									// are not grouped. For ranges A, A, B, A the first A has a
									// dupCount of 1.
									for (int j = i + 1; j < errors.Count; j++) {
										if (error.TextRange != ((SyntaxError)errors[j]).TextRange)
											break;
										else 
											dupCount++;
									}

									SyntaxErrorSpanIndicator errorIndicator = new SyntaxErrorSpanIndicator();
									// With duplicates, the tag holds every error for the range in
									// list order, and the hover handler joins their messages. A
									// single error is stored directly so the common case needs no
									// array.
									if (dupCount > 0) {
										// Create array for tag
										SyntaxError[] errs = new SyntaxError[dupCount + 1];
										for (int j = 0; j <= dupCount; j++) 
											errs[j] = (SyntaxError)errors[i + j];
										errorIndicator.Tag = errs;
									}
									else
										errorIndicator.Tag = error;
									// The outer loop skips the duplicates that were just grouped,
									// so a run of n equal ranges adds a single indicator.
									layer.Add(errorIndicator, error.TextRange, false);
									i += dupCount;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets the highlighting style for a specific token.
		/// </summary>
		/// <param name="token">The owner token.</param>
		/// <returns>A <see cref="HighlightingStyle"/> instance that represents the token.</returns>
		internal HighlightingStyle GetHighlightingStyleInternal(IToken token) {
			// A token from an embedded child language is styled by that language, so
			// mixed-language documents take each token's style from its own language.
			if (token.Language != null) {
				return token.Language.GetHighlightingStyle(token);
			}
			else {
				// A token without a language, for example one with no lexical state, falls back to
				// this language's styles.
				return this.GetHighlightingStyle(token);
			}
		}

		/// <summary>
		/// Gets/sets whether or not the language is updating
		/// </summary>
		private bool IsUpdatingInternal {
			// Holds this language's own flag only; the public IsUpdating setter spreads a change
			// to every language reachable from this one.
			get {
				return isUpdating;
			}
			set {
				if (isUpdating != value) {
					// Work runs only on the true-to-false change, so ending an update rebuilds the
					// child list once and raises a single Changed event.
					if (!value) {
						// Need to recalculate child languages
						ChildLanguages.Clear();
						// Only direct children are added (recurse is false); deeper languages
						// appear in their own ChildLanguages lists.
						AddChildLanguages(ChildLanguages, false);

						// Pass along change event
						this.OnChanged(new SyntaxLanguageEventArgs(this));
					}
					// The flag is cleared only after the rebuild and the Changed event, so
					// handlers still read IsUpdating as true.
					isUpdating = value;
				}
			}
		}

		/// <summary>
		/// Performs non-public logic before raising the DocumentSemanticParseDataChanged event.
		/// </summary>
		/// <param name="document">The source document.</param>
		/// <param name="e">An EventArgs instance containing the event data.</param>
		internal void RaiseOnDocumentSemanticParseDataChanged(Document document, EventArgs e) {
			// Old error indicators are removed as soon as new parse data arrives, so the next
			// user-interface update builds the layer from the new errors.
			if (errorDisplayEnabled)
				ClearSyntaxErrors(document);
			this.OnDocumentSemanticParseDataChanged(document, e);
		}

		/// <summary>
		/// Performs non-public logic before raising the SyntaxEditorUserInterfaceUpdate event.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">An EventArgs instance containing the event data.</param>
		internal void RaiseOnSyntaxEditorUserInterfaceUpdate(SyntaxEditor syntaxEditor, EventArgs e) {
			// The error layer is built before the overridable hook runs, so an override already
			// sees the current indicators.
			if (errorDisplayEnabled)
				DisplaySyntaxErrors(syntaxEditor);
			this.OnSyntaxEditorUserInterfaceUpdate(syntaxEditor, e);
		}

		/// <summary>
		/// Performs non-public logic before raising the SyntaxEditorViewMouseHover event.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">An <see cref="EditorViewMouseEventArgs"/> instance containing the event data.</param>
		internal void RaiseOnSyntaxEditorViewMouseHover(SyntaxEditor syntaxEditor, EditorViewMouseEventArgs e) {

			// Handle displaying errors on mouse over
			if (errorDisplayEnabled) {
				// The query covers the one character under the mouse, from Offset to Offset + 1.
				lock (syntaxEditor.Document.SpanIndicatorLayers.SyncRoot) {
					SpanIndicator[] indicators = syntaxEditor.Document.SpanIndicatorLayers.GetIndicatorsForTextRange(new TextRange(e.HitTestResult.Offset, e.HitTestResult.Offset + 1), true);
					if (indicators.Length > 0) {
						// If several error indicators cover the character, each one overwrites the
						// tooltip text, so the last one returned wins.
						foreach (SpanIndicator indicator in indicators) {
							if (indicator is SyntaxErrorSpanIndicator) {
								// Messages are escaped because the tooltip text is read as markup;
								// only the "<br/>" separators between grouped messages stay as
								// markup.
								if (indicator.Tag is SyntaxError)
									e.ToolTipText = IntelliPrompt.EscapeMarkupText(((SyntaxError)indicator.Tag).Message);
								else if (indicator.Tag is SyntaxError[]) {
									SyntaxError[] errs = (SyntaxError[])indicator.Tag;
									StringBuilder builder = new StringBuilder();
									for (int j = 0; j < errs.Length; j++) {
										if (j > 0) builder.Append("<br/>");
										builder.Append(IntelliPrompt.EscapeMarkupText(errs[j].Message));
									}
									e.ToolTipText = builder.ToString();
								}
							}
						}
					}
				}
			}

			// The overridable hook runs after the error tooltip is set, so a derived language can
			// replace or extend it.
			this.OnSyntaxEditorViewMouseHover(syntaxEditor, e);
		}

		/// <summary>
		/// Sets the key.
		/// </summary>
		/// <param name="value">The language key unique within a <see cref="SyntaxLanguageCatalog"/>.</param>
		internal void SetKey(string value) {
			// Changes only this field; a collection that has already indexed the language by key
			// is not told about the change.
			this.key = value;
		}

		/// <summary>
		/// Adds the child languages for the current language definition to the specified language collection.
		/// </summary>
		/// <param name="languages">A <see cref="SyntaxLanguageCollection"/> object to add child languages to.</param>
		/// <param name="recurse">Indicates whether to recursively add child languages.</param>
		protected internal virtual void AddChildLanguages(SyntaxLanguageCollection languages, bool recurse) {
			// Two routes lead into another language: a lexical state's own transition state, and
			// the child state of each scope's transition.
			foreach (ILexicalState lexicalState in this.LexicalStates) {
				if (lexicalState.LexicalStateTransitionLexicalState != null) {
					// Each language is added once, and the language itself never; this also keeps
					// recursion through cyclic transitions finite.
					if ((lexicalState.LexicalStateTransitionLexicalState.Language != this) && (!languages.Contains(lexicalState.LexicalStateTransitionLexicalState.Language))) {
						languages.Add(lexicalState.LexicalStateTransitionLexicalState.Language);
						if (recurse) {
							// With recurse, the child's reachable languages go into the same
							// collection, so the Contains check covers the whole walk.
							lexicalState.LexicalStateTransitionLexicalState.Language.AddChildLanguages(languages, recurse);
						}
					}
				}
				foreach (ILexicalScope scope in lexicalState.LexicalScopes) {
					if (scope.LexicalStateTransition != null) {
						if ((scope.LexicalStateTransition.ChildLexicalState.Language != this) && (!languages.Contains(scope.LexicalStateTransition.ChildLexicalState.Language))) {
							languages.Add(scope.LexicalStateTransition.ChildLexicalState.Language);
							if (recurse) {
								scope.LexicalStateTransition.ChildLexicalState.Language.AddChildLanguages(languages, recurse);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the automatic outlining behavior.
		/// </summary>
		/// <value>The automatic outlining behavior.</value>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public AutomaticOutliningBehavior AutomaticOutliningBehavior {
			get {
				return automaticOutliningBehavior;
			}
			set {
				automaticOutliningBehavior = value;
			}
		}

		/// <summary>
		/// Resets the value of the <see cref="AutomaticOutliningBehavior"/> property to its default value.
		/// </summary>
		public virtual void ResetAutomaticOutliningBehavior() {
			this.AutomaticOutliningBehavior = AutomaticOutliningBehavior.PostSemanticParse;
		}

		/// <summary>
		/// Determines whether the <see cref="AutomaticOutliningBehavior"/> property should be serialized.
		/// </summary>
		/// <returns>
		/// <see langword="true"/> if the <see cref="AutomaticOutliningBehavior"/> property should be serialized; otherwise, <see langword="false"/>.
		/// </returns>
		public virtual bool ShouldSerializeAutomaticOutliningBehavior() {
			// Only non-default values are written, matching ResetAutomaticOutliningBehavior.
			return (automaticOutliningBehavior != AutomaticOutliningBehavior.PostSemanticParse);
		}

		/// <summary>
		/// Gets the AutoReplaceEntryCollection
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public AutoReplaceEntryCollection AutoReplace {
			get {
				return autoReplace;
			}
		}

		/// <summary>
		/// Gets or sets the color of the back.
		/// </summary>
		/// <value>The color of the back.</value>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Color BackColor {
			get {
				return backColor;
			}
			set {
				backColor = value;
			}
		}

		/// <summary>
		/// Gets a <see cref="SyntaxLanguageCollection"/> of child languages within the language.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public SyntaxLanguageCollection ChildLanguages {
			get {
				return childLanguages;
			}
		}

		/// <summary>
		/// Checks to see if a code block selection contract is valid.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <returns>
		/// <see langword="true"/> if a code block selection contract is valid; otherwise, <see langword="false"/>.
		/// </returns>
		public bool CodeBlockSelectionContract(SyntaxEditor syntaxEditor) {
			// Unlike Expand, this is not virtual and always goes to the selected view's selection.
			return syntaxEditor.SelectedView.Selection.CodeBlockContract();
		}

		/// <summary>
		/// Checks to see if a code block selection expansion is valid.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <returns>
		/// <see langword="true"/> if a code block selection expansion is valid; otherwise, <see langword="false"/>.
		/// </returns>
		public virtual bool CodeBlockSelectionExpand(SyntaxEditor syntaxEditor) {
			return false;
		}

		/// <summary>
		/// Gets whether the selection can be expanded to the containing code block.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool CodeBlockSelectionSupported {
			get {
				return false;
			}
		}

		/// <summary>
		/// Gets or sets the default <see cref="ILexicalState"/> of the <see cref="SyntaxLanguage"/>.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ILexicalState DefaultLexicalState {
			get {
				return defaultLexicalState;
			}
			set {
				defaultLexicalState = value;
			}
		}

		/// <summary>
		/// Gets or sets whether the error display is enabled.
		/// </summary>
		[Category("Behavior"), Description("Indicates whether automatic error display is enabled.")]
		public bool ErrorDisplayEnabled {
			get {
				return this.errorDisplayEnabled;
			}
			set {
				this.errorDisplayEnabled = value;
			}
		}

		/// <summary>
		/// Resets the value of the <see cref="ErrorDisplayEnabled"/> property to its default value.
		/// </summary>
		public virtual void ResetErrorDisplayEnabled() {
			this.ErrorDisplayEnabled = false;
		}

		/// <summary>
		/// Determines whether the <see cref="ErrorDisplayEnabled"/> property should be serialized.
		/// </summary>
		/// <returns>
		/// <see langword="true"/> if the <see cref="ErrorDisplayEnabled"/> property should be serialized; otherwise, <see langword="false"/>.
		/// </returns>
		public virtual bool ShouldSerializeErrorDisplayEnabled() {
			// False is the default set by ResetErrorDisplayEnabled, so only true is written.
			return this.ErrorDisplayEnabled;
		}

		/// <summary>
		/// Gets or sets the example text.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string ExampleText {
			get {
				return exampleText;
			}
			set {
				exampleText = value;
			}
		}

		/// <summary>
		/// For the current language, formats the given document.
		/// </summary>
		/// <param name="document">The source document.</param>
		public void FormatDocument(Document document) {
			// Covers the whole text, from offset 0 to document.Length.
			this.FormatTextRange(document, new TextRange(0, document.Length));
		}

		/// <summary>
		/// For the current language, formats the given selection.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		public void FormatSelection(SyntaxEditor syntaxEditor) {
			this.FormatTextRange(syntaxEditor.Document, syntaxEditor.SelectedView.Selection.TextRange);
		}

		/// <summary>
		/// For the current language, formats the given text range.
		/// </summary>
		/// <param name="document">The source document.</param>
		/// <param name="textRange">The formatting range.</param>
		public virtual void FormatTextRange(Document document, TextRange textRange) {
			// Derived languages that report FormattingSupported must override this; the base
			// version always throws.
			throw new NotImplementedException(string.Format("The language '{0}' needs to implement the 'FormatTextRange' method so that it can support code formatting.", this.Key));
		}

		/// <summary>
		/// Gets whether code formatting is supported.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool FormattingSupported {
			get {
				return false;
			}
		}

		/// <summary>
		/// Gets a <see cref="SyntaxLanguageCollection"/> object populated with the specified language and its child languages.
		/// </summary>
		/// <param name="rootLanguage">A <see cref="SyntaxLanguage"/> instance that will be the root language of the collection.</param>
		/// <returns>A <see cref="SyntaxLanguageCollection"/> object populated with the specified language and its child languages.</returns>
		public static SyntaxLanguageCollection GetLanguageCollection(SyntaxLanguage rootLanguage) {
			// The collection has no owner, so building it does not change this language's own
			// ChildLanguages.
			SyntaxLanguageCollection languages = new SyntaxLanguageCollection();
			languages.Add(rootLanguage);
			// Recurses, so every language reachable through lexical transitions ends up in the
			// result, and the root always comes first.
			rootLanguage.AddChildLanguages(languages, true);
			return languages;
		}

		/// <summary>
		/// Gets a string representation for the token's unique identifier.
		/// </summary>
		/// <returns>A string representation for the token's unique identifier.</returns>
		public virtual string GetTokenString(int tokenID) {
			return null;
		}

		/// <summary>
		/// Gets the HighlightingStyles
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public HighlightingStyleCollection HighlightingStyles {
			get {
				return highlightingStyles;
			}
		}

		/// <summary>
		/// Gets whether IntelliPrompt insert code snippet functionality is supported for the language.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool IntelliPromptCodeSnippetsSupported {
			get {
				return false;
			}
		}

		/// <summary>
		/// Invokes the IntelliPrompt complete word service.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <returns><see langword="true"/> if the word was able to be completed; otherwise, <see langword="false"/>.</returns>
		public virtual bool IntelliPromptCompleteWord(SyntaxEditor syntaxEditor) {
			return false;
		}

		/// <summary>
		/// Gets whether IntelliPrompt member list functionality is supported for the language.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool IntelliPromptMemberListSupported {
			get {
				return false;
			}
		}

		/// <summary>
		/// Gets whether IntelliPrompt parameter info functionality is supported for the language.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool IntelliPromptParameterInfoSupported {
			get {
				return false;
			}
		}

		/// <summary>
		/// Gets whether IntelliPrompt quick info functionality is supported for the language.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool IntelliPromptQuickInfoSupported {
			get {
				return false;
			}
		}

		/// <summary>
		/// Gets whether the language is undergoing updates.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsUpdating {
			get {
				return this.IsUpdatingInternal;
			}
			set {
				// Iterate on all languages
				foreach (SyntaxLanguage language in GetLanguageCollection(this))
					language.IsUpdatingInternal = value;
			}
		}

		/// <summary>
		/// Gets the key.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string Key {
			get {
				return key;
			}
		}

		/// <summary>
		/// Gets the LexicalStates
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public LexicalStateCollection LexicalStates {
			get {
				return lexicalStates;
			}
		}

		/// <summary>
		/// Gets or sets the line comment delimiter.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string LineCommentDelimiter {
			get {
				return lineCommentDelimiter;
			}
			set {
				lineCommentDelimiter = value;
			}
		}

		/// <summary>
		/// Resets the value of the <see cref="LineCommentDelimiter"/> property to its default value.
		/// </summary>
		public virtual void ResetLineCommentDelimiter() {
			this.LineCommentDelimiter = null;
		}

		/// <summary>
		/// Determines whether the <see cref="LineCommentDelimiter"/> property should be serialized.
		/// </summary>
		/// <returns>
		/// <see langword="true"/> if the <see cref="LineCommentDelimiter"/> property should be serialized; otherwise, <see langword="false"/>.
		/// </returns>
		public virtual bool ShouldSerializeLineCommentDelimiter() {
			// Null is the default, so only a set delimiter is written, including an empty one.
			return (this.LineCommentDelimiter != null);
		}

		#region Raises the Changed event
		/// <summary>
		/// Raises the Changed event. 
		/// </summary>
		/// <param name="e">A <see cref="SyntaxLanguageEventArgs"/> containing the event data.</param>
		protected virtual void OnChanged(SyntaxLanguageEventArgs e) {
			// Handlers are called in place; with no subscribers nothing happens.
			if (Changed != null) Changed(this, e);
		}
		#endregion

		/// <summary>
		/// Called when automatic outlining for a document is complete.
		/// </summary>
		/// <param name="document">The source document.</param>
		/// <param name="e">A DocumentModificationEventArgs containing the event data.</param>
		protected internal virtual void OnDocumentAutomaticOutliningComplete(Document document, DocumentModificationEventArgs e) {
		}

		/// <summary>
		/// Called after the filename of a document has changed.
		/// </summary>
		/// <param name="document">The source document.</param>
		/// <param name="e">An EventArgs instance containing the event data.</param>
		protected internal virtual void OnDocumentFilenameChanged(Document document, EventArgs e) {

		}

		/// <summary>
		/// Called before the filename of a document is changed.
		/// </summary>
		/// <param name="document">The source document.</param>
		/// <param name="e">An EventArgs instance containing the event data.</param>
		protected internal virtual void OnDocumentFilenameChanging(Document document, EventArgs e) {

		}

		/// <summary>
		/// Called before the text of a document is changed.
		/// </summary>
		/// <param name="document">The source document.</param>
		/// <param name="e">A DocumentModificationEventArgs containing the event data.</param>
		protected internal virtual void OnDocumentPreTextChanging(Document document, DocumentModificationEventArgs e) {
		}

		/// <summary>
		/// Called when semantic parse data is changed.
		/// </summary>
		/// <param name="document">The owner document.</param>
		/// <param name="e">An EventArgs instance containing the event data.</param>
		protected virtual void OnDocumentSemanticParseDataChanged(Document document, EventArgs e) {
		}

		/// <summary>
		/// Called after the text of a document is changed.
		/// </summary>
		/// <param name="document">The source document.</param>
		/// <param name="e">A DocumentModificationEventArgs containing the event data.</param>
		protected internal virtual void OnDocumentTextChanged(Document document, DocumentModificationEventArgs e) {
		}

		/// <summary>
		/// Called when the text of a document is changing.
		/// </summary>
		/// <param name="document">The source document.</param>
		/// <param name="e">A DocumentModificationEventArgs containing the event data.</param>
		protected internal virtual void OnDocumentTextChanging(Document document, DocumentModificationEventArgs e) {
		}

		/// <summary>
		/// Occurs immediately after the IntelliPrompt member list closes.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">A <see cref="System.ComponentModel.CancelEventArgs"/> that indicates whether to cancel the default behavior.</param>
		protected internal virtual void OnSyntaxEditorIntelliPromptMemberListClosed(SyntaxEditor syntaxEditor, System.ComponentModel.CancelEventArgs e) {
		}

		/// <summary>
		/// Occurs before the IntelliPrompt member list closes.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">A <see cref="System.ComponentModel.CancelEventArgs"/> that indicates whether to cancel the default behavior.</param>
		protected internal virtual void OnSyntaxEditorIntelliPromptMemberListClosing(SyntaxEditor syntaxEditor, System.ComponentModel.CancelEventArgs e) {
		}

		/// <summary>
		/// Occurs when the description of a selected IntelliPrompt member list item is required.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">An EventArgs instance containing the event data.</param>
		protected internal virtual void OnSyntaxEditorIntelliPromptMemberListItemDescriptionRequested(SyntaxEditor syntaxEditor, EventArgs e) {
		}

		/// <summary>
		/// Occurs when the display of the IntelliPrompt pramaeter info current parameter index changes.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">An EventArgs instance containing the event data.</param>
		protected internal virtual void OnSyntaxEditorIntelliPromptParameterInfoParameterIndexChanged(SyntaxEditor syntaxEditor, EventArgs e) {
		}

		/// <summary>
		/// Occurs when the display of the IntelliPrompt pramaeter info selected index changes.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">An EventArgs instance containing the event data.</param>
		protected internal virtual void OnSyntaxEditorIntelliPromptParameterInfoSelectedIndexChanged(SyntaxEditor syntaxEditor, EventArgs e) {
		}

		/// <summary>
		/// Occurs when a tip image is requested.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">An IntelliPromptTipImageRequestedEventArgs instance containing the event data.</param>
		protected internal virtual void OnSyntaxEditorIntelliPromptTipImageRequested(SyntaxEditor syntaxEditor, IntelliPromptTipImageRequestedEventArgs e) {

		}

		/// <summary>
		/// Occurs when a tip link is clicked.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">An IntelliPromptTipLinkClickEventArgs instance containing the event data.</param>
		protected internal virtual void OnSyntaxEditorIntelliPromptTipLinkClick(SyntaxEditor syntaxEditor, IntelliPromptTipLinkClickEventArgs e) {

		}

		/// <summary>
		/// Occurs after a character has been typed.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">A KeyTypedEventArgs instance containing the event data.</param>
		protected internal virtual void OnSyntaxEditorKeyTyped(SyntaxEditor syntaxEditor, KeyTypedEventArgs e) {
		}

		/// <summary>
		/// Occurs before a character is typed.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">A KeyTypingEventArgs instance containing the event data.</param>
		protected internal virtual void OnSyntaxEditorKeyTyping(SyntaxEditor syntaxEditor, KeyTypingEventArgs e) {
		}

		/// <summary>
		/// Occurs after the document selection has changed.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">A SelectionEventArgs instance containing the event data.</param>
		protected internal virtual void OnSyntaxEditorSelectionChanged(SyntaxEditor syntaxEditor, SelectionEventArgs e) {
		}

		/// <summary>
		/// Occurs when smart indent for the current language is requested.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">A SmartIndentEventArgs instance containing the event data.</param>
		protected internal virtual void OnSyntaxEditorSmartIndent(SyntaxEditor syntaxEditor, SmartIndentEventArgs e) {
		}

		/// <summary>
		/// Called when all of a trigger's input characters have been entered.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">A TriggerEventArgs containing the event data.</param>
		protected internal virtual void OnSyntaxEditorTriggerActivated(SyntaxEditor syntaxEditor, TriggerEventArgs e) {
		}

		/// <summary>
		/// Occurs after a document's text is changed and after the <see cref="SyntaxLanguage.UserInterfaceUpdateDelay"/> property value.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">An EventArgs instance containing the event data.</param>
		protected virtual void OnSyntaxEditorUserInterfaceUpdate(SyntaxEditor syntaxEditor, EventArgs e) {
		}

		/// <summary>
		/// Occurs when brace highlighting is requested.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">An EditorViewBracketHighlightingEventArgs instance containing the event data.</param>
		protected internal virtual void OnSyntaxEditorViewBracketHighlightingUpdate(SyntaxEditor syntaxEditor, EditorViewBracketHighlightingEventArgs e) {
		}

		/// <summary>
		/// Occurs when the mouse is clicked while over a <see cref="EditorView"/> control.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">An EditorViewMouseEventArgs instance containing the event data.</param>
		protected internal virtual void OnSyntaxEditorViewMouseDown(SyntaxEditor syntaxEditor, EditorViewMouseEventArgs e) {
		}

		/// <summary>
		/// Occurs when the mouse cursor rests over a <see cref="EditorView"/> control.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="e">An EditorViewMouseEventArgs instance containing the event data.</param>
		protected virtual void OnSyntaxEditorViewMouseHover(SyntaxEditor syntaxEditor, EditorViewMouseEventArgs e) {
		}

		/// <summary>
		/// Performs automatic outlining of the document.
		/// </summary>
		/// <param name="document">The source document.</param>
		/// <param name="parseTextRange">The automatic outlining range.</param>
		/// <returns>A <see cref="TextRange"/> representing the range that was outlined.</returns>
		public virtual TextRange PerformAutomaticOutlining(Document document, TextRange parseTextRange) {
			// The base language gives no outlining: it removes every node and returns
			// TextRange.Deleted rather than a range that was outlined.
			document.Outlining.Clear();
			return TextRange.Deleted;
		}

		/// <summary>
		/// Performs the semantic parse.
		/// </summary>
		/// <param name="document">The source document.</param>
		/// <param name="parseTextRange">The semantic parse range.</param>
		/// <param name="flags">The semantic parse flags.</param>
		public virtual void PerformSemanticParse(Document document, TextRange parseTextRange, SemanticParseFlags flags) {
		}

		/// <summary>
		/// Gets a new PlainTextSyntaxLanguage instance.
		/// </summary>
		public static SyntaxLanguage PlainText { 
			get { 
				// A new instance on every read, so changes to one instance never reach another.
				return new PlainTextSyntaxLanguage();
			} 
		}

		/// <summary>
		/// Gets the Properties
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public SyntaxLanguagePropertyCollection Properties {
			get {
				return properties;
			}
		}

		/// <summary>
		/// Sets the collapsed text for the specified outlining node.
		/// </summary>
		/// <param name="node">The outlining node.</param>
		public virtual void SetOutliningNodeCollapsedText(OutliningNode node) {
		}

		/// <summary>
		/// Displays the IntelliPrompt insert snippet popup.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <param name="labelText">The text to show in the label.</param>
		/// <param name="type">A <see cref="CodeSnippetTypes"/> indicating which types of code snippets to show.</param>
		/// <returns><see langword="true"/> if the snippet was shown; otherwise, <see langword="false"/>.</returns>
		public virtual bool ShowIntelliPromptInsertSnippetPopup(SyntaxEditor syntaxEditor, string labelText, CodeSnippetTypes type) {
			return false;
		}

		/// <summary>
		/// Invokes the IntelliPrompt member list service.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <returns><see langword="true"/> if the member list was shown; otherwise, <see langword="false"/>.</returns>
		public virtual bool ShowIntelliPromptMemberList(SyntaxEditor syntaxEditor) {
			return false;
		}

		/// <summary>
		/// Invokes the IntelliPrompt param info service.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <returns><see langword="true"/> if the param info popup was shown; otherwise, <see langword="false"/>.</returns>
		public virtual bool ShowIntelliPromptParameterInfo(SyntaxEditor syntaxEditor) {
			return false;
		}

		/// <summary>
		/// Invokes the IntelliPrompt quickinfo service.
		/// </summary>
		/// <param name="syntaxEditor">The target syntax editor.</param>
		/// <returns><see langword="true"/> if the quickinfo popup was shown; otherwise, <see langword="false"/>.</returns>
		public virtual bool ShowIntelliPromptQuickInfo(SyntaxEditor syntaxEditor) {
			return false;
		}

		/// <summary>
		/// Gets or sets the site of the language.
		/// </summary>
		/// <value>An <see cref="ISite"/> object that specifies the site of the language.</value>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual ISite Site {
			get {
				return this.site;
			}
			set {
				this.site = value;
			}
		}

		/// <summary>
		/// Gets whether smart indent is supported.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool SmartIndentSupported {
			get {
				return false;
			}
		}

		/// <summary>
		/// Gets or sets the user-defined tag.  This property is not used by the model.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object Tag {
			get {
				return this.tag;
			}
			set {
				this.tag = value;
			}
		}

		/// <summary>
		/// Gets a <see cref="TextStatistics"/> object containing text stats for the language.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual TextStatistics TextStatistics {
			get {
				// A new empty TextStatistics on every read unless a derived language overrides it.
				return new TextStatistics();
			}
		}

		/// <summary>
		/// Gets the Triggers
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public TriggerCollection Triggers {
			get {
				return triggers;
			}
		}

		/// <summary>
		/// Gets or sets the delay (in milliseconds) after a document's text is changed before the OnSyntaxEditorUserInterfaceUpdate method is fired.
		/// </summary>
		[Category("Behavior"), Description("Indicates the delay (in milliseconds) after a document's text is changed before the OnSyntaxEditorUserInterfaceUpdate method is fired."), DefaultValue(1000)]
		public int UserInterfaceUpdateDelay {
			get {
				return userInterfaceUpdateDelay;
			}
			set {
				// Negative values are clamped to 0, so -5 is stored as 0.
				userInterfaceUpdateDelay = Math.Max(0, value);
			}
		}

		/// <summary>
		/// When implended in a derived class, creates a document end token.
		/// </summary>
		/// <param name="startOffset">The start offset of the token.</param>
		/// <param name="lexicalState">The token owner's lexical state.</param>
		/// <returns>A user-implemented instance of the <see cref="IToken"/> interface.</returns>
		public abstract IToken CreateDocumentEndToken(int startOffset, ILexicalState lexicalState);

		/// <summary>
		/// When implended in a derived class, creates an invalid token.
		/// </summary>
		/// <param name="startOffset">The start offset of the token.</param>
		/// <param name="length">The token length.</param>
		/// <param name="lexicalState">The token owner's lexical state.</param>
		/// <returns>A user-implemented instance of the <see cref="IToken"/> interface.</returns>
		public abstract IToken CreateInvalidToken(int startOffset, int length, ILexicalState lexicalState);

		/// <summary>
		/// When implemented in a derived class, gets the <see cref="HighlightingStyle"/> instance for a specified token.
		/// </summary>
		/// <param name="token">The owner token.</param>
		/// <returns>A <see cref="HighlightingStyle"/> instance that represents the token.</returns>
		public abstract HighlightingStyle GetHighlightingStyle(IToken token);

		/// <summary>
		/// Performs a parse for a given range in a document.
		/// </summary>
		/// <param name="document">The source document.</param>
		/// <param name="parseTextRange">The parse to perform.</param>
		/// <param name="parseTarget">A <see cref="ILexicalParseTarget"/> instance.</param>
		/// <returns>A <see cref="TextRange"/> representing the range that was parsed.</returns>
		public abstract TextRange PerformLexicalParse(Document document, TextRange parseTextRange, ILexicalParseTarget parseTarget);

		/// <summary>
		/// When implemented in a derived class, gets the <see cref="IWordBreakFinder"/> for performing word break functions.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public abstract IWordBreakFinder WordBreakFinder { 
			get;
		}
	}
}
