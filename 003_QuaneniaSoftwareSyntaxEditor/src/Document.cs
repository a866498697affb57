using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.SyntaxEditor.Addons.Dynamic;
using QuaneniaSoftware.SyntaxEditor.Addons.PlainText;

namespace QuaneniaSoftware.SyntaxEditor
{
	
	/// <summary>
	/// Represents a source file managed within SyntaxEditor.
	/// </summary>
	[TypeConverter(typeof(GenericExpandableNullableObjectConverter))]
	public class Document : DisposableObject, ISemanticParseDataTarget {
		
		private bool						autoCaseCorrectEnabled;
		private bool						autoCaseCorrectOnlyOnModification;
		private CharacterCasing				autoCharacterCasing;
		private bool						autoConvertTabsToSpaces;
		private int							autoLineNumberingBase = 1;
		private bool						autoTrimTrailingWhitespaceOnPaste;
		private bool						autoTrimTrailingWhitespaceOnTextReplacement;
		private TextRange					cachedLexicalParseTextRange = TextRange.Deleted;
		private bool						deletedTokenTrackingEnabled;
		private DocumentLineCollection		documentLines;
		private string						filename;
		private DocumentFindReplace			findReplace;
		private string						footerText;
		private string						guid;
		private string						headerText;
		private bool						initialized;
		private SyntaxLanguage				language;
		private object						languageData;
		private DocumentLineIndicatorCollection lineIndicators;
		private bool						lineModificationMarkingEnabled;
		private TextRange					lastModificationTextRange = TextRange.Deleted;
		private bool						lexicalParsingEnabled = true;
		private bool						modified;
		private bool						multiline = true;
		private Outlining					outlining;
		private byte						parsingSuspensionCount;
		private SpanIndicatorLayerCollection spanIndicatorLayers;
		private bool						readOnly;
		private ISemanticParseData			semanticParseData;
		private bool						semanticParsingEnabled = true;
		private StringBuilder				textBuffer;
		private int							textBufferLength;
		private int							tabSize = 4;
		private object						tag;
		private TokenCollection				tokens;
		private object						syncRoot = new object();
		private UndoRedo					undoRedo;

		// A string replace limit to prevent string replace overhead from being significant
		private const int					StringReplaceLengthLimit = 1000000;

		// A switch that sets the trace level for document questions
		private static TraceSwitch			traceSwitch = new TraceSwitch("Document", "QuaneniaSoftware.SyntaxEditor.Document");

		/// <summary>
		/// Returns whether typing of the specified character may be merged into the undo buffer.
		/// </summary>
		/// <param name="insertedChar">The character being inserted.</param>
		public virtual bool CanMergeTypingIntoUndoBuffer(char insertedChar) {
			return true;
		}

		/// <summary>
		/// Occurs after automatic outlining is performed on the document.
		/// </summary>
		[Category("Action")]
		[Description("Occurs after automatic outlining is performed on the document.")]
		public event DocumentModificationEventHandler AutomaticOutliningComplete;
		
		/// <summary>
		/// Occurs after the value of the Filename property has changed.
		/// </summary>
		[Category("Action")]
		[Description("Occurs after the value of the Filename property has changed.")]
		public event EventHandler FilenameChanged;
		
		/// <summary>
		/// Occurs when an indicator is added to the current document.
		/// </summary>
		[Category("Action")]
		[Description("Occurs when an indicator is added to the current document.")]
		public event IndicatorEventHandler IndicatorAdded;
		
		/// <summary>
		/// Occurs when an indicator is removed from the current document.
		/// </summary>
		[Category("Action")]
		[Description("Occurs when an indicator is removed from the current document.")]
		public event IndicatorEventHandler IndicatorRemoved;

		/// <summary>
		/// Occurs when an indicator is resized.
		/// </summary>
		[Category("Action")]
		[Description("Occurs when an indicator is resized.")]
		public event IndicatorEventHandler IndicatorResized;
		
		/// <summary>
		/// Occurs after the value of the Modified property has changed.
		/// </summary>
		[Category("Action")]
		[Description("Occurs after the value of the Modified property has changed.")]
		public event EventHandler ModifiedChanged;
		
		/// <summary>
		/// Occurs after the value of the Multiline property has changed.
		/// </summary>
		[Category("Action")]
		[Description("Occurs after the value of the Multiline property has changed.")]
		public event EventHandler MultilineChanged;
		
		/// <summary>
		/// Occurs after the value of the Outlining.Mode property has changed.
		/// </summary>
		[Category("Action")]
		[Description("Occurs after the value of the Outlining.Mode property has changed.")]
		public event EventHandler OutliningModeChanged;
		
		/// <summary>
		/// Occurs after an outlining node's expanded state is changed.
		/// </summary>
		[Category("Action")]
		[Description("Occurs after an outlining node's expanded state is changed.")]
		public event OutliningNodeEventHandler OutliningNodeExpandedChanged;
		
		/// <summary>
		/// Occurs after the document's text is changed, but before the TextChanged event occurs.
		/// </summary>
		[Category("Action")]
		[Description("Occurs after the document's text is changed, but before the TextChanged event occurs.")]
		internal event DocumentModificationEventHandler PreTextChanged;

		/// <summary>
		/// Occurs before the document's text is changed, allowing for the change to be cancelled.
		/// </summary>
		[Category("Action")]
		[Description("Occurs before the document's text is changed, allowing for the change to be cancelled.")]
		public event DocumentModificationEventHandler PreTextChanging;
		
		/// <summary>
		/// Occurs after the value of the SemanticParseData property has changed.
		/// </summary>
		[Category("Action")]
		[Description("Occurs after the value of the SemanticParseData property has changed.")]
		public event EventHandler SemanticParseDataChanged;
		
		/// <summary>
		/// Occurs after settings on the current SyntaxLanguage are changed.
		/// </summary>
		[Category("Action")]
		[Description("Occurs after settings on the current SyntaxLanguage are changed.")]
		public event SyntaxLanguageEventHandler SyntaxLanguageChanged;
		
		/// <summary>
		/// Occurs after a SyntaxLanguage is finished loading.
		/// </summary>
		[Category("Action")]
		[Description("Occurs after a SyntaxLanguage is finished loading.")]
		public event SyntaxLanguageEventHandler SyntaxLanguageLoaded;
		
		/// <summary>
		/// Occurs before a SyntaxLanguage is about to load.
		/// </summary>
		[Category("Action")]
		[Description("Occurs before a SyntaxLanguage is about to load.")]
		public event SyntaxLanguageEventHandler SyntaxLanguageLoading;

		/// <summary>
		/// Occurs after the document's text is changed.
		/// </summary>
		[Category("Action")]
		[Description("Occurs after the document's text is changed.")]
		public event DocumentModificationEventHandler TextChanged;

		/// <summary>
		/// Occurs before the document's text is changed.
		/// </summary>
		[Category("Action")]
		[Description("Occurs before the document's text is changed.")]
		public event DocumentModificationEventHandler TextChanging;
		
		/// <summary>
		/// Occurs after the undo or redo stack is changed so that application
		///		user interface enabled states, such as toolbar buttons, can be updated.
		/// </summary>
		[Category("Action")]
		[Description("Occurs after the undo or redo stack is changed so that application user interface enabled states, such as toolbar buttons, can be updated.")]
		public event UndoRedoStateChangedEventHandler UndoRedoStateChanged;
		
		/// <summary>
		/// Occurs when a user interface command should be executed.
		/// </summary>
		[Category("Action")]
		[Description("Occurs when a user interface command should be executed.")]
		internal event UserInterfaceCommandEventHandler UserInterfaceCommand;
		
		/// <summary>
		/// Initializes a new instance of the Document class.
		/// </summary>
		public Document() {
			// Initialize language dependent variables
			this.ResetLanguage();
			
			// Initialize internal variables
			this.textBuffer = new StringBuilder();
			
			// Initialize internal classes
			this.documentLines = new DocumentLineCollection(this);
			this.undoRedo = new UndoRedo(this);
			this.lineIndicators = new DocumentLineIndicatorCollection(this);
			this.outlining = new Outlining(this);
			this.spanIndicatorLayers = new SpanIndicatorLayerCollection(this);
			this.tokens = new TokenCollection(this);
			this.findReplace = new DocumentFindReplace(this);
			
			// Generate a new GUID
			this.guid = System.Guid.NewGuid().ToString();

			// Mark the object as being initialized
			this.initialized = true;
		}

		/// <summary>
		/// Serializes the undo buffer.
		/// </summary>
		/// <param name="stream">A <see cref="Stream"/> object that represents the stream in which to serialize the information.</param>
		public void SerializeUndoBuffer(Stream stream) {
			LINQPad.FastSerializer fs = new LINQPad.FastSerializer(typeof(QuaneniaSoftware.SyntaxEditor.UndoRedo).Module);
			fs.SerializeValue(new BinaryWriter(stream), this.UndoRedo);
		}
		
		/// <summary>
		/// Deserializes the undo buffer.
		/// </summary>
		/// <param name="stream">A <see cref="Stream"/> object that represents the stream in which to deserialize the information.</param>
		public void DeserializeUndoBuffer(Stream stream) {
			this.undoRedo = QuaneniaSoftware.SyntaxEditor.UndoRedo.Deserialize(this, stream);
		}
		
		/// <summary>
		/// Handles the notification that a parse operation using a specific
		///		semantic parse data process has completed and new data is available.
		/// </summary>
		/// <param name="request">The originating semantic parser service request.</param>
		void ISemanticParseDataTarget.NotifySemanticParseComplete(SemanticParserServiceRequest request) {
			
			// Check if the object has already been disposed
			if (this.IsDisposed) return;
			
			// Set the data
			this.SetSemanticParseData(request.SemanticParseData, request.ParseTextRange, (request.Flags & SemanticParseFlags.ProgrammaticTextReplacement) == SemanticParseFlags.ProgrammaticTextReplacement, request.SyncRoot);
		}
		
		/// <summary>
		/// Handles the language's Changed event.
		/// </summary>
		/// <param name="sender">The event source.</param>
		/// <param name="e">An EventArgs</param>
		private void language_Changed(object sender, SyntaxLanguageEventArgs e) {
			// Raise the OnSyntaxLanguageChanged event
			this.OnSyntaxLanguageChanged(e);
			
			// Re-parse the document
			this.Reparse();
		}
		
		/// <summary>
		/// Gets the number of modifications that have occurred on the text buffer since it was last compacted.
		/// </summary>
		public int InternalTextBufferModificationCount {
            get;
            private set;
		}

		/// <summary>
		/// Performs the specified document modification.
		/// </summary>
		/// <param name="modification">A <see cref="DocumentModification"/> with details about the modification.</param>
		/// <returns>true if the modification occurred; otherwise, false.</returns>
		private bool BasicModification(DocumentModification modification, bool force) {
			
			// Suspend painting to prevent flicker
			this.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.SuspendPainting));
			
			// The finally block always sends ResumePainting, even when the edit is cancelled or a
			// handler throws, so each SuspendPainting is balanced.
			try {
				// Raise the OnPreTextChanging event
				DocumentModificationEventArgs e = new DocumentModificationEventArgs(this, modification);
				this.OnPreTextChanging(e);
				
				// Make sure no syntax language has cancelled this event
				this.language.OnDocumentPreTextChanging(this, e);
				// Undo and redo pass force, so a handler that cancels cannot stop the stack from
				// being replayed. Ordinary edits stop here, before any state is touched.
				if (!force && e.Cancel) return false;

				// Raise the OnTextChanging event
				this.OnTextChanging(e);
				this.language.OnDocumentTextChanging(this, e);

				// Make synchronized changes
				TextRange lexicalParseTextRange;
				lock (this.SyncRoot) {

					// Per-component OnDocumentTextChanging notification (some components need pre-dirty notification)
					this.outlining.NotifyDocumentTextChanging(e);
					this.undoRedo.NotifyDocumentTextChanging(e);
					foreach (SpanIndicatorLayer spanIndicatorLayer in this.spanIndicatorLayers) {
						spanIndicatorLayer.NotifyDocumentTextChanging(e);
					}
					this.lineIndicators.NotifyDocumentTextChanging(e);
					
					// This method cannot be cancelled

					// Update the textBuffer (use capitalization support, if applicable)
					string insertedText = modification.InsertedText;
					// Casing is applied to the stored text only. The modification object still
					// carries the caller's text.
					switch(this.autoCharacterCasing) {
						case CharacterCasing.Upper:
							insertedText = insertedText.ToUpper();
							break;
						case CharacterCasing.Lower:
							insertedText = insertedText.ToLower();
							break;
					}

					// Preserve some values
					int startOffset = modification.StartOffset;
					int startLineIndex = modification.StartLineIndex;

					// Set the last modification text range
					if (modification.HasFlag(DocumentModificationFlags.ProgrammaticTextReplacement)) {
						this.lastModificationTextRange = TextRange.Deleted;
					}
					else {
						this.lastModificationTextRange = new TextRange(modification.StartOffset, modification.InsertionEndOffset);
					}
					
					// TextReplacement resets the textBuffer
					if ((modification.HasFlag(DocumentModificationFlags.TextReplacement)) && (this.textBufferLength > 0)) {
						this.textBuffer = new StringBuilder();
						this.textBuffer.Insert(startOffset, insertedText);
						this.textBufferLength = this.textBuffer.Length;
						
						// Clear all but the first lines
						this.documentLines.Clear();
	
						// Update the lines
						int insertedNewlineIndex = insertedText.IndexOf('\n');
						while (insertedNewlineIndex != -1) {
							this.documentLines.Insert(++startLineIndex, startOffset + insertedNewlineIndex + 1);
							insertedNewlineIndex = insertedText.IndexOf('\n', insertedNewlineIndex + 1);
						}
					}
					else {
						// Update the textBuffer
						this.textBuffer.Remove(startOffset, modification.DeletedText.Length);
						this.textBuffer.Insert(startOffset, insertedText);
						this.textBufferLength = this.textBuffer.Length;
						
						// Periodically create a new StringBuilder from the old one to cause a backing array trim size
						if (++this.InternalTextBufferModificationCount > 250) {
							this.textBuffer = new StringBuilder(this.textBuffer.ToString(), this.textBuffer.Length * 2);
							this.InternalTextBufferModificationCount = 0;
						}

						// Update the lines (this is complex, since many different types of changes can occur)
						bool hasComplexDeletion = false;
						bool hasRemovedLines = false;
						bool hasFixedOffsets = false;
						bool hasAdjustedInsertLine = false;
						bool hasAdjustedLastLine = false;
						
						// Sort the edit by how many newlines it adds and removes. Each case sets
						// only the line-table steps it needs, so that simple typing within one
						// line never touches the line collection.
						switch (modification.LinesInserted) {
							case 0:
								switch (modification.LinesDeleted) {
									case 0:
										break;
									case 1:
										hasRemovedLines = true;
										break;
									default:
										hasComplexDeletion = true;
										hasRemovedLines = true;
										break;
								}
								break;
							
							case 1:
								switch (modification.LinesDeleted) {
									case 0:
										hasFixedOffsets = true;
										break;
									case 1:
										hasAdjustedLastLine = true;
										break;
									default:
										hasComplexDeletion = true;
										hasAdjustedLastLine = true;
										break;
								}
								break;
							
							default:
								switch (modification.LinesDeleted) {
									case 0:
										hasAdjustedInsertLine = true;
										hasFixedOffsets = true;
										break;
									case 1:
										hasAdjustedInsertLine = true;
										hasAdjustedLastLine = true;
										break;
									default:
										hasComplexDeletion = true;
										hasAdjustedInsertLine = true;
										hasAdjustedLastLine = true;
										break;
								}
								break;
						}
						
						// Remove deleted lines
						if (hasRemovedLines) {
							// The line that followed the last deleted newline merges into the
							// start line, so its entry goes away.
							this.documentLines.RemoveAtInternal(modification.DeletionEndLineIndex);
						}
						if (hasComplexDeletion) {
							// Removes the lines between the first and last deleted newline,
							// walking downward so earlier indexes stay valid. The last deleted
							// line was already removed just above.
							for (int deletionLineIndex = modification.DeletionEndLineIndex - 1; deletionLineIndex > modification.StartLineIndex; deletionLineIndex--) {
								this.documentLines.RemoveAtInternal(deletionLineIndex);
							}
						}
	
						// Update the lines
						int insertedNewlineIndex = insertedText.IndexOf('\n');
						if (hasAdjustedInsertLine || hasFixedOffsets) {
							// Example: 3 lines inserted and 0 deleted gives 3 new line starts. 3
							// inserted and 1 deleted gives 2, because the line after the last
							// inserted newline already exists and is moved by SetStartOffset
							// below. 1 inserted and 0 deleted gives 1.
							int linesToInsert = hasAdjustedInsertLine ? modification.LinesInserted - (hasFixedOffsets ? 0 : 1) : 1;
							while ((linesToInsert > 0) && (insertedNewlineIndex != -1)) {
								this.documentLines.Insert(++startLineIndex, startOffset + insertedNewlineIndex + 1);
								linesToInsert--;
								insertedNewlineIndex = insertedText.IndexOf('\n', insertedNewlineIndex + 1);
							}
						}
						if (hasAdjustedLastLine) {
							// Moves the existing line after the edit so that it starts just past
							// the last inserted newline. insertedNewlineIndex points at that
							// newline after the insert loop, or at the only one when no loop ran.
							this.documentLines.SetStartOffset(++startLineIndex, startOffset + insertedNewlineIndex + 1);
						}
		
						// Update the lines' offsets
						this.documentLines.IncrementOffsets(modification.InsertionEndLineIndex + 1, modification.LengthDelta);
					}
					
					// Per-component OnDocumentTextChanged notification
					this.tokens.NotifyDocumentTextChanged(e);
					lexicalParseTextRange = new TextRange(e.Modification.StartOffset, e.Modification.InsertionEndOffset);
					
					// Lexically parse changed text
					if (this.ParsingSuspended) {
						// While parsing is suspended, the ranges of all edits are merged so that
						// ResumeParsing can lex them once.
						this.cachedLexicalParseTextRange = TextRange.Union(lexicalParseTextRange, this.cachedLexicalParseTextRange);
					}
					else if (this.lexicalParsingEnabled) {
						lexicalParseTextRange = this.language.PerformLexicalParse(this, lexicalParseTextRange, this.tokens);
						e.Modification.SetLexicalParseTextRange(lexicalParseTextRange);

						// Indicate that at least the requested text range is dirty
						e.DirtyTextRange = new TextRange(Math.Min(lexicalParseTextRange.StartOffset, e.Modification.StartOffset), Math.Max(lexicalParseTextRange.EndOffset, e.Modification.InsertionEndOffset));
					}
					
					// Use case correction
					if ((this.autoCaseCorrectEnabled) && (e.Modification.StartLineIndex != e.Modification.InsertionEndLineIndex)) {
						// Make sure that it is on-document or casing correction is not on-document only
						if (!this.autoCaseCorrectOnlyOnModification || !modification.HasFlag(DocumentModificationFlags.ProgrammaticTextReplacement)) {
							TextRange caseCorrectionTextRange = this.CaseCorrectText(e.Modification.StartLineIndex, e.Modification.InsertionEndLineIndex);
							if (!caseCorrectionTextRange.IsDeleted) {
								if (e.DirtyTextRange.IsDeleted)
									e.DirtyTextRange = caseCorrectionTextRange;
								else
									e.DirtyTextRange = TextRange.Union(e.DirtyTextRange, caseCorrectionTextRange);
							}
						}
					}
					
					// Per-component OnDocumentTextChanged notification
					this.lineIndicators.NotifyDocumentTextChanged(e);
					foreach (SpanIndicatorLayer spanIndicatorLayer in this.spanIndicatorLayers) {
						spanIndicatorLayer.NotifyDocumentTextChanged(e);
					}
					// Undo/redo is notified in two stages, before and after PreTextChanged,
					// because the UI handlers run in between.
					this.undoRedo.NotifyDocumentTextChangedPreUIUpdate(e);
					
					// Raise the OnDocumentPreTextChanged event
					this.OnPreTextChanged(e);

					// Notify undo/redo after the user interface update
					this.undoRedo.NotifyDocumentTextChangedPostUIUpdate(e);

				}

				// Parse changed text
				if (this.semanticParsingEnabled) {
					// Semantic parsing and outlining run outside the lock. Outlining takes the
					// lock itself.
					if (!this.ParsingSuspended) {
						this.language.PerformSemanticParse(this, lexicalParseTextRange, modification.HasFlag(DocumentModificationFlags.ProgrammaticTextReplacement) ? SemanticParseFlags.ProgrammaticTextReplacement : SemanticParseFlags.None);
						e.Modification.SetOutliningParseTextRange(this.PerformAutomaticOutlining(lexicalParseTextRange, AutomaticOutliningBehavior.PostSemanticParse, modification, modification.HasFlag(DocumentModificationFlags.ProgrammaticTextReplacement)));
					}
				}
				else if (this.outlining.Mode == OutliningMode.Automatic) {
					this.outlining.Clear();
				}
				
				// Notify languages of the document text being changed
				this.language.OnDocumentTextChanged(this, e);

				// Raise the OnTextChanged event
				this.OnTextChanged(e);
			}
			finally {
				// Resume painting
				this.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.ResumePainting));
			}
			
			// Return true if the change occurred
			return true;
		}
		
		/// <summary>
		/// Performs the specified text replacement.
		/// </summary>
		/// <param name="type">A DocumentModificationType indicating the type of modification to perform.</param>
		/// <param name="offset">The offset at which to begin deleting characters.</param>
		/// <param name="length">The number of characters to delete.</param>
		/// <param name="text">The text to insert.</param>
		/// <param name="options">A bitwise combination of the DocumentModificationOptions values.</param>
		/// <param name="source">The weak reference that represents the source of the operation.</param>
		/// <returns>true if the text replacement occurred; otherwise, false.</returns>
		internal bool BasicReplaceText(DocumentModificationType type, int offset, int length, string text, DocumentModificationOptions options, WeakReference source) {

			// Create a DocumentModification and perform the modification
			if (((options & DocumentModificationOptions.CheckReadOnly) == DocumentModificationOptions.CheckReadOnly) && IsTextRangeReadOnly(new TextRange(offset, offset + length))) {
				return false;
			}

			// The deleted text is read with '\n' terminators, so that its length matches buffer
			// offsets.
			DocumentModification modification = new DocumentModification(this, type, offset, this.GetSubstring(offset, length, LineTerminator.Newline), text, (((options & DocumentModificationOptions.RetainSelection) == DocumentModificationOptions.RetainSelection) ? DocumentModificationFlags.RetainSelection : 0));
			modification.Source = source;
			return this.BasicModification(modification, false);
		}
		
		/// <summary>
		/// Ensures the specified text range is visible, expanding outlined text if necessary.
		/// </summary>
		/// <param name="textRange">The text range to expand.</param>
		internal void EnsureTextRangeExpanded(TextRange textRange) {
			this.outlining.EnsureVisible(textRange);
		}
		
		/// <summary>
		/// Finds the next line indicator.
		/// </summary>
		/// <param name="startLineIndex">The document line index on which to begin searching.</param>
		/// <param name="name">The name of the desired indicator.</param>
		/// <param name="ignoreNavigationFlag">true to ignore the indicator's CanNavigateTo flag; otherwise, false.</param>
		/// <returns>The next line indicator of the specified name, if found; otherwise, null.</returns>
		internal LineIndicator FindNextLineIndicatorCore(int startLineIndex, string name, bool ignoreNavigationFlag) {
			// Search until document end
			int lineCount = this.Lines.Count;
			for (int lineIndex = startLineIndex + 1; lineIndex < lineCount; lineIndex++) {
				foreach (LineIndicator indicator in this.Lines[lineIndex].LineIndicators) {
					if ((ignoreNavigationFlag) || (indicator.CanNavigateTo))
						if (indicator.Name == name) return indicator;
				}
			}
			
			// Search from document start
			for (int lineIndex = 0; lineIndex <= startLineIndex; lineIndex++) {
				foreach (LineIndicator indicator in this.Lines[lineIndex].LineIndicators) {
					if ((ignoreNavigationFlag) || (indicator.CanNavigateTo))
						if (indicator.Name == name) return indicator;
				}
			}
			
			return null;
		}

		/// <summary>
		/// Finds the next span indicator.
		/// </summary>
		/// <param name="layer">The layer on which to search.</param>
		/// <param name="startOffset">The offset on which to begin searching.</param>
		/// <param name="name">The name of the desired indicator.</param>
		/// <param name="ignoreNavigationFlag">true to ignore the indicator's CanNavigateTo flag; otherwise, false.</param>
		/// <returns>The next span indicator of the specified name, if found; otherwise, null.</returns>
		internal SpanIndicator FindNextSpanIndicatorCore(SpanIndicatorLayer layer, int startOffset, string name, bool ignoreNavigationFlag) {
			int index = layer.BinarySearch(startOffset);
			if (index < 0) index = ~index;
			for (int i = index; i < layer.Count; i++) {
				SpanIndicator indicator = layer[i];
				if (indicator.TextRange.StartOffset > startOffset) {
					if ((ignoreNavigationFlag) || (indicator.CanNavigateTo))
						if (indicator.Name == name) return indicator;
				}
			}
			
			// Search from document start
			for (int i = 0; i < layer.Count; i++) {
				SpanIndicator indicator = layer[i];
				if ((ignoreNavigationFlag) || (indicator.CanNavigateTo))
					if (indicator.Name == name) return indicator;
			}
			
			return null;
		}
		
		/// <summary>
		/// Finds the previous line indicator.
		/// </summary>
		/// <param name="startLineIndex">The document line index on which to begin searching.</param>
		/// <param name="name">The name of the desired indicator.</param>
		/// <param name="ignoreNavigationFlag">true to ignore the indicator's CanNavigateTo flag; otherwise, false.</param>
		/// <returns>The previous line indicator of the specified name, if found; otherwise, null.</returns>
		internal LineIndicator FindPreviousLineIndicatorCore(int startLineIndex, string name, bool ignoreNavigationFlag) {
			// Search back to document start
			int lineCount = this.Lines.Count;
			for (int lineIndex = startLineIndex - 1; lineIndex >= 0; lineIndex--) {
				foreach (LineIndicator indicator in this.Lines[lineIndex].LineIndicators) {
					if ((ignoreNavigationFlag) || (indicator.CanNavigateTo))
						if (indicator.Name == name) return indicator;
				}
			}
			
			// Search back from document end
			for (int lineIndex = lineCount - 1; lineIndex >= startLineIndex; lineIndex--) {
				foreach (LineIndicator indicator in this.Lines[lineIndex].LineIndicators) {
					if ((ignoreNavigationFlag) || (indicator.CanNavigateTo))
						if (indicator.Name == name) return indicator;
				}
			}
			
			return null;
		}
		
		/// <summary>
		/// Finds the previous span indicator.
		/// </summary>
		/// <param name="layer">The layer on which to search.</param>
		/// <param name="startOffset">The offset on which to begin searching.</param>
		/// <param name="name">The name of the desired indicator.</param>
		/// <param name="ignoreNavigationFlag">true to ignore the indicator's CanNavigateTo flag; otherwise, false.</param>
		/// <returns>The previous span indicator of the specified name, if found; otherwise, null.</returns>
		internal SpanIndicator FindPreviousSpanIndicatorCore(SpanIndicatorLayer layer, int startOffset, string name, bool ignoreNavigationFlag) {
			int index = layer.BinarySearch(startOffset);
			if (index < 0) index = ~index;
			for (int i = Math.Min(index, layer.Count - 1); i >= 0; i--) {
				SpanIndicator indicator = layer[i];
				if (indicator.TextRange.EndOffset < startOffset) {
					if ((ignoreNavigationFlag) || (indicator.CanNavigateTo))
						if (indicator.Name == name) return indicator;
				}
			}
			
			// Search from document end
			for (int i = layer.Count - 1; i >= 0; i--) {
				SpanIndicator indicator = layer[i];
				if ((ignoreNavigationFlag) || (indicator.CanNavigateTo))
					if (indicator.Name == name) return indicator;
			}
			
			return null;
		}

		/// <summary>
		/// Gets a substring of text in this document as HTML data to be placed on the clipboard, 
		/// starting with a specified character position and spanning a subsequent number of characters.
		/// </summary>
		/// <param name="offset">The starting character position of a substring in the current instance.</param>
		/// <param name="length">The number of characters in the substring.</param>
		/// <param name="font">The font to use within the HTML.</param>
		/// <returns>A string that contains the HTML clipboard data.</returns>
		public virtual string GetSubstringAsHtmlForClipboard(int offset, int length, Font font) {
			// The selection markers reuse the StartFragment and EndFragment placeholders.
			string texthtmlHeader = "Format:HTML Format\r\nVersion:1.0\r\nStartHTML:<<<<<<<1\r\nEndHTML:<<<<<<<2\r\nStartFragment:<<<<<<<3\r\nEndFragment:<<<<<<<4\r\nStartSelection:<<<<<<<3\r\nEndSelection:<<<<<<<4\r\n";
			string htmlSelectionTitle = "SyntaxEditor Code Snippet";
			string rawBeforeHtml = "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">\r\n<HTML><HEAD><TITLE>" + htmlSelectionTitle + "</TITLE></HEAD><BODY><!--StartFragment-->";
			string rawAfterHtml = "<!--EndFragment--></BODY></HTML>";
			string htmlFragment = string.Format("<div style='font-family:Consolas, monospace; font-size:10pt'>{0}</div>", this.GetSubstringAsHtml(HtmlExportType.InlineFragment, offset, length, LineTerminator.CarriageReturnNewline));
			
			// Generate the actual
			StringBuilder fullHtml = new StringBuilder();
			fullHtml.Append(texthtmlHeader);
			
			int startHtml = fullHtml.Length;
			fullHtml.Append(rawBeforeHtml);
			int startFragment = fullHtml.Length;
			fullHtml.Append(htmlFragment);
			int endFragment = fullHtml.Length;
			fullHtml.Append(rawAfterHtml);
			int endHtml = fullHtml.Length;
			
			// Each placeholder is 8 chars and is replaced by an 8-wide right-aligned number, so
			// the header length does not change and the offsets measured above stay valid.
			// Example: startHtml 196 becomes "     196". Values over 8 digits would lengthen the
			// header.
			fullHtml.Replace("<<<<<<<1", string.Format("{0,8}", startHtml));
			fullHtml.Replace("<<<<<<<2", string.Format("{0,8}", endHtml));
			fullHtml.Replace("<<<<<<<3", string.Format("{0,8}", startFragment));
			fullHtml.Replace("<<<<<<<4", string.Format("{0,8}", endFragment));
			
			return fullHtml.ToString();
		}
		
		/// <summary>
		/// Indicates whether the specified text range is visible or expanded.
		/// </summary>
		/// <param name="textRange">The text range to test.</param>
		/// <returns>true if the range is visible or expanded; otherwise, false.</returns>
		private bool IsTextRangeExpanded(TextRange textRange) {
			return this.outlining.IsOffsetRangeVisible(textRange);
		}
		
		/// <summary>
		/// Gets the Document's LastModificationTextRange property.
		/// </summary>
		internal TextRange LastModificationTextRange {
			get {return this.lastModificationTextRange;}
		}
		
		/// <summary>
		/// Raises the Document.PreTextChanged event.
		/// </summary>
		/// <param name="e">DocumentModificationEventArgs that contains the event data.</param>
		private void OnPreTextChanged(DocumentModificationEventArgs e) {
			if (this.PreTextChanged != null)
				this.PreTextChanged(this, e);
		}
		
		/// <summary>
		/// Raises the Document.UserInterfaceCommand event.
		/// </summary>
		/// <param name="e">UserInterfaceCommandEventArgs that contains the event data.</param>
		internal void OnUserInterfaceCommand(UserInterfaceCommandEventArgs e) {
			if (this.UserInterfaceCommand != null)
				this.UserInterfaceCommand(this, e);
		}

		/// <summary>
		/// Gets whether parsing is suspended.
		/// </summary>
		internal bool ParsingSuspended {
			get {return this.parsingSuspensionCount > 0;}
		}
		
		/// <summary>
		/// Gets a value indicating whether a replace all operation (a large number of find/replace
		///		operations) is in progress.
		/// </summary>
		public bool InReplaceAll {
            get;
			internal set;
		}
		
		/// <summary>
		/// Performs automatic outlining based on the specified text range.
		/// </summary>
		/// <param name="parseTextRange">The TextRange to parse.</param>
		private TextRange PerformAutomaticOutlining(TextRange parseTextRange, AutomaticOutliningBehavior behavior, DocumentModification modification, bool isProgrammaticTextReplacement) {

			// Ignore if not automatic outlining mode
			if ((this.outlining != null) && (this.outlining.Mode == OutliningMode.Automatic)) {
				
				// Ignore if behavior doesn't match
				SyntaxLanguage syntaxLanguage = null;
				// The language is read once into a local, so a concurrent Language change cannot
				// swap it between the behaviour check and the outlining call.
				Interlocked.Exchange(ref syntaxLanguage, this.language);
				// Outlining runs only at the stage the language asks for: after a semantic parse,
				// or when parse data changes.
				if ((syntaxLanguage != null) && (behavior == syntaxLanguage.AutomaticOutliningBehavior)) {
					
					// Lock to prevent processing while semantic parsing is occurring
					//		(turn post-processing into automatic outlining data into one
					//		atomic operation)
					TextRange dirtyTextRange = TextRange.Deleted;
					lock (this.SyncRoot) {
						// Derive the outlining data (might be slow)...
						if (syntaxLanguage != null) {
							dirtyTextRange = syntaxLanguage.PerformAutomaticOutlining(this, parseTextRange);
						}
					}

					// Exit if there is no syntax language
					if (syntaxLanguage == null) {
						return TextRange.Deleted;
					}

					// Notify the language as well as the document
					DocumentModificationEventArgs e = new DocumentModificationEventArgs(this, modification);
					e.DirtyTextRange = dirtyTextRange;
					e.IsProgrammaticTextReplacement = isProgrammaticTextReplacement;
					this.OnAutomaticOutliningComplete(e);
					syntaxLanguage.OnDocumentAutomaticOutliningComplete(this, e);

					return dirtyTextRange;
				}
			}
			
			return TextRange.Deleted;
		}
		
		/// <summary>
		/// Performs the specified document modification as an undo or redo operation.
		/// </summary>
		/// <param name="undoableModification">An UndoableModification with details about the modification.</param>
		/// <param name="isUndo">true if this is an undo operation; otherwise, false if itis a redo operation.</param>
		/// <param name="selectionRange">The selection range after the modification.</param>
		internal void PerformUndoRedoModification(UndoableModification undoableModification, bool isUndo, TextRange selectionRange) {
			DocumentModification modification = undoableModification.CreateDocumentModification(this, isUndo);
			modification.SelectionRange = selectionRange;
			this.BasicModification(modification, true);
			
			if (this.lineModificationMarkingEnabled)
				this.undoRedo.ApplyUndoRedoChanges(isUndo, undoableModification.Changes);
		}
		
		/// <summary>
		/// Raises the OutliningModeChanged event and subsequently performs automatic outlining, if applicable.
		/// </summary>
		/// <param name="e">An EventArgs that contains the event data.</param>
		internal void RaiseOutliningModeChangedEvent(EventArgs e) {
			// Raise the event
			this.OnOutliningModeChanged(e);
			
			// Handle automatic outlining
			if (this.outlining.Mode == OutliningMode.Automatic) {
				if (this.language != null)
					this.PerformAutomaticOutlining(new TextRange(0, this.Length), this.language.AutomaticOutliningBehavior, null, true);
			}
			else
				this.outlining.Clear();
		}
		
		/// <summary>
		/// Resumes parsing; should be called in a matched pair with a corresponding <see cref="SuspendParsing"/> method.
		/// </summary>
		internal void ResumeParsing() {
			// The count never goes below zero, so an unmatched ResumeParsing is harmless. Even
			// then it flushes any cached range.
			if (this.parsingSuspensionCount > 0)
				this.parsingSuspensionCount--;
				
			// Lexically parse the cached range, if necessary
			if ((!this.ParsingSuspended) && (!this.cachedLexicalParseTextRange.IsDeleted)) {
				if (this.lexicalParsingEnabled)
					this.cachedLexicalParseTextRange = this.language.PerformLexicalParse(this, this.cachedLexicalParseTextRange, this.tokens);

				if (this.semanticParsingEnabled) {
					this.language.PerformSemanticParse(this, this.cachedLexicalParseTextRange, SemanticParseFlags.None);
					this.PerformAutomaticOutlining(this.cachedLexicalParseTextRange, AutomaticOutliningBehavior.PostSemanticParse, null, false);
				}
				else if (this.outlining.Mode == OutliningMode.Automatic) {
					this.outlining.Clear();
				}
				
				// The cached range is cleared only after a full flush. Nested resumes leave it
				// pending.
				this.cachedLexicalParseTextRange = TextRange.Deleted;
			}
		}
		
		/// <summary>
		/// Reparses all the content in this document.
		/// </summary>
		/// <param name="forceLexing">Whether to force the document to be re-lexically parsed, which requires the tokens collection to be cleared.</param>
		private void ReparseCore(bool forceLexing) {
			TextRange textRange = new TextRange(0, this.textBufferLength);
			
			// Clear tokens
			if (forceLexing)
				this.tokens.Clear();
			
			// Parse
			if (this.ParsingSuspended) {
				// While suspended, the whole document is queued for parsing. The tokens were
				// already cleared above when forceLexing is set.
				this.cachedLexicalParseTextRange = textRange;
			}
			else if ((forceLexing) && (this.lexicalParsingEnabled))
				this.language.PerformLexicalParse(this, textRange, this.tokens);

			if (forceLexing) {
				this.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidateAll));
			}
			
			if (this.semanticParsingEnabled) {
				if (!this.ParsingSuspended) {
					this.language.PerformSemanticParse(this, textRange, SemanticParseFlags.ProgrammaticTextReplacement);
					this.PerformAutomaticOutlining(textRange, AutomaticOutliningBehavior.PostSemanticParse, null, true);
				}
			}
			else if (this.outlining.Mode == OutliningMode.Automatic)
				this.outlining.Clear();
			
			// Notify listeners that appearance has changed
			this.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.ForceSelectionChangedEvent));
		}
		
		/// <summary>
		/// Performs a search in a forward direction for the next matching text.
		/// </summary>
		/// <param name="regexCode">A RexCode containing the pattern to search for.</param>
		/// <param name="startOffset">The offset in the document at which to begin searching.</param>
		/// <param name="endOffset">The offset in the document at which the search should stop.</param>
		/// <param name="searchHiddenText">true if this search includes outlined text; otherwise, false.</param>
		/// <param name="allowZeroLengthMatchAtDocumentEnd">true to allow an empty string ("") at the end of the document; otherwise, false.</param>
		/// <param name="matchOffset">The starting offset of the matched text; or -1 if there was no match.</param>
		/// <param name="matchLength">The length of the matched text; or -1 if there was no match.</param>
		/// <param name="groups">A FindReplaceGroupCollection of matching groups.</param>
		/// <returns>true if the text was found; otherwise, false.</returns>
		internal bool SearchForward(RegexCode regexCode, int startOffset, int endOffset, bool searchHiddenText, bool allowZeroLengthMatchAtDocumentEnd, out int matchOffset, out int matchLength, out FindReplaceGroupCollection groups) {
			StringBuilderTextBufferReader reader = new StringBuilderTextBufferReader(this.textBuffer, 0, startOffset);
			matchOffset = -1;
			matchLength = -1;
			groups = new FindReplaceGroupCollection();
			int[] captures = null;
			// The search may reach the position just past the last char only when a zero-length
			// match there is allowed, or when the search starts before the end. Otherwise it stops
			// one short, so a search started at the end cannot loop on an empty match.
			int searchEndOffset = this.Length - ((allowZeroLengthMatchAtDocumentEnd) || (startOffset < this.Length) ? 0 : 1);

			// Search
			if (Document.traceSwitch.Level == TraceLevel.Verbose) Trace.WriteLine("Starting forward search...");
			while (reader.Offset <= searchEndOffset) {
				startOffset = reader.Offset;
				// The endOffset test comes after the reader position is taken, so a match may
				// start at endOffset but not beyond it.
				if (startOffset > endOffset) break;
				if (regexCode.MatchWithCapture(reader, out captures) != MatchType.NoMatch) {
					if ((searchHiddenText) || (this.IsTextRangeExpanded(new TextRange(startOffset, reader.Offset)))) {
						matchOffset = startOffset;
						matchLength = reader.Offset - startOffset;
						break;
					}
					
					// The matcher moves the reader. It is reset to the match start so the next
					// attempt begins one char later.
					reader.Offset = startOffset;
				}

				reader.Offset++;
			}
			if (Document.traceSwitch.Level == TraceLevel.Verbose) Trace.WriteLine("Search complete.");
			
			if (captures != null) {
				// captures come from the last attempt made, even a rejected one. Pair 0 is the
				// whole match, named "&". Pair i/2 is group i/2.
				for (int i = 0; i < captures.Length; i += 2) {
					if (captures[i] != -1) {
						// Capture pairs are stored as start and end positions. Abs keeps the
						// length positive if the pair is reversed.
						int captureLength = Math.Abs(captures[i + 1] - captures[i]);
						groups.Add(new FindReplaceGroup((i == 0 ? "&" : (i / 2).ToString()), captures[i], captureLength, this.GetSubstring(captures[i], captureLength)));
					}
				}
			}
			
			// Check for match
			return (matchOffset != -1);
		}

		/// <summary>
		/// Performs a search in a backward direction for the next matching text, but is "forward" in that the
		///		text returned cannot extend past the original starting offset.
		/// </summary>
		/// <param name="regexCode">A RexCode containing the pattern to search for.</param>
		/// <param name="startOffset">The offset in the document at which to begin searching.</param>
		/// <param name="endOffset">The offset in the document at which the search should stop.</param>
		/// <param name="searchHiddenText">true if this search includes outlined text; otherwise, false.</param>
		/// <param name="allowZeroLengthMatchAtStartOffset">true to allow an empty string ("") at the starting offset; otherwise, false.</param>
		/// <param name="matchOffset">The starting offset of the matched text; or -1 if there was no match.</param>
		/// <param name="matchLength">The length of the matched text; or -1 if there was no match.</param>
		/// <param name="groups">A FindReplaceGroupCollection of matching groups.</param>
		/// <returns>true if the text was found; otherwise, false.</returns>
		internal bool SearchSemiBackward(RegexCode regexCode, int startOffset, int endOffset, bool searchHiddenText, bool allowZeroLengthMatchAtStartOffset, out int matchOffset, out int matchLength, out FindReplaceGroupCollection groups) {
			StringBuilderTextBufferReader reader = new StringBuilderTextBufferReader(this.textBuffer, 0, startOffset);
			int originalStartOffset = startOffset;
			matchOffset = -1;
			matchLength = -1;
			groups = new FindReplaceGroupCollection();
			int[] captures = null;

			// Search
			if (Document.traceSwitch.Level == TraceLevel.Verbose) Trace.WriteLine("Starting semi-backward search...");
			// Walks backward one char at a time. Each position is tried as a forward match start,
			// so the first hit found is the nearest start before the original offset.
			while (reader.Offset >= 0) {
				startOffset = reader.Offset;
				if (startOffset < endOffset) break;
				if (regexCode.MatchWithCapture(reader, out captures) != MatchType.NoMatch) {
					// A candidate is kept only if it ends at or before the original start. A
					// zero-length match exactly at a position counts one char longer unless
					// allowZeroLengthMatchAtStartOffset is set.
					if ((reader.Offset + ((allowZeroLengthMatchAtStartOffset) || (reader.Offset != startOffset) ? 0 : 1)) <= originalStartOffset) {
						if ((searchHiddenText) || (this.IsTextRangeExpanded(new TextRange(startOffset, reader.Offset)))) {
							matchOffset = startOffset;
							matchLength = reader.Offset - startOffset;
							break;
						}
					}
					
					reader.Offset = startOffset;
				}
				
				reader.Offset--;
			}
			if (Document.traceSwitch.Level == TraceLevel.Verbose) Trace.WriteLine("Search complete.");
			
			if (captures != null) {
				for (int i = 0; i < captures.Length; i += 2) {
					if (captures[i] != -1) {
						int captureLength = Math.Abs(captures[i + 1] - captures[i]);
						groups.Add(new FindReplaceGroup((i == 0 ? "&" : (i / 2).ToString()), captures[i], captureLength, this.GetSubstring(captures[i], captureLength)));
					}
				}
			}
			
			// Check for match
			return (matchOffset != -1);
		}
		
		/// <summary>
		/// Sets the SemanticParseData property.
		/// </summary>
		/// <param name="value">A ISemanticParseData containing the parsed data.</param>
		/// <param name="parseTextRange">The text range that was parsed.</param>
		/// <param name="requestSyncRoot">The the syncRoot of the request; or null to indicate no request syncronization should occur.</param>
		private void SetSemanticParseData(ISemanticParseData value, TextRange parseTextRange, bool isProgrammaticTextReplacement, object requestSyncRoot) {
			
			// Wrap code in a synchronization block
			object syncLock = SyncRoot;
			// The lock covers only the compare and the assignment. Events and outlining run after
			// it is released, so handlers can take the lock without nesting.
			try {
				Monitor.Enter(syncLock);
				
				// Check if the values are the same
				if (((this.semanticParseData == null) && (value == null)) || ((this.semanticParseData != null) && (this.semanticParseData.Equals(value)))) return;

				// Set the new value
				this.semanticParseData = value;
			}
			finally {
				// Make sure to leave the lock
				if (syncLock != null) Monitor.Exit(syncLock);
			}
			
			// Pulse any request that may be waiting on completion - this allows the requesting thread to wake up
			//		and quickly complete its work in a synchronous parse situation
			if (requestSyncRoot != null) {
				syncLock = requestSyncRoot;
				try {
					Monitor.Enter(syncLock);
					// Pulse must be called while holding the request's monitor. It wakes a thread
					// blocked in a synchronous parse.
					Monitor.Pulse(requestSyncRoot);
				}
				finally {
					// Make sure to leave the lock
					Monitor.Exit(syncLock);
				}
			}

			// Notify the language that the semantic parse data changed
			if (this.language != null)
				this.language.RaiseOnDocumentSemanticParseDataChanged(this, EventArgs.Empty);

			// Raise the OnSemanticParseDataChanged event
			this.OnSemanticParseDataChanged(EventArgs.Empty);
			
			// Allow for automatic outlining on new parse data
			this.PerformAutomaticOutlining(parseTextRange, AutomaticOutliningBehavior.SemanticParseDataChange, null, isProgrammaticTextReplacement);
		}
		
		/// <summary>
		/// Suspends parsing; should be called in a matched pair with a corresponding <see cref="ResumeParsing"/> method.
		/// </summary>
		internal void SuspendParsing() {
			// The count is a byte, so it saturates at 255 instead of wrapping to 0. Beyond that,
			// extra SuspendParsing calls are not counted.
			this.parsingSuspensionCount = (byte)Math.Min(this.parsingSuspensionCount + 1, 255);
		}

		/// <summary>
		/// Appends the specified string to the end of the code editor's buffer.
		/// </summary>
		/// <param name="text">The text to append.</param>
		/// <returns>true if the modification occurred; otherwise, false.</returns>
		public bool AppendText(string text) {
			return this.AppendText(text, DocumentModificationOptions.None);
		}
		
		/// <summary>
		/// Appends the specified string to the end of the code editor's buffer.
		/// </summary>
		/// <param name="text">The text to append.</param>
		/// <param name="options">A bitwise combination of the DocumentModificationOptions values.</param>
		/// <returns>true if the modification occurred; otherwise, false.</returns>
		public bool AppendText(string text, DocumentModificationOptions options) {
			return this.InsertText(DocumentModificationType.Typing, this.Length, text, options);
		}
		
		/// <summary>
		/// Gets or sets whether auto case correct is enabled.
		/// </summary>
		[Category("Behavior")]
		[Description("Specifies whether auto case correction is enabled.")]
		[DefaultValue(false)]
		public bool AutoCaseCorrectEnabled {
			get {return this.autoCaseCorrectEnabled;}
			set {
				if (this.autoCaseCorrectEnabled != value) {
					this.autoCaseCorrectEnabled = value;

					// Perform case correct
					if ((this.autoCaseCorrectEnabled) && (!this.autoCaseCorrectOnlyOnModification)) {
						// Make sure at least something happened
						TextRange caseCorrectionTextRange = this.CaseCorrectText(0, this.documentLines.Count - 1);
						if (!caseCorrectionTextRange.IsDeleted) {
							this.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidatePaint));
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Gets or sets whether auto case correction only occurs on document modification (if enabled).
		/// </summary>
		[Category("Behavior")]
		[Description("Specifies whether auto case correction occurs only after a document modification.")]
		[DefaultValue(false)]
		public bool AutoCaseCorrectOnlyOnModification {
			get {return this.autoCaseCorrectOnlyOnModification;}
			set {
				this.autoCaseCorrectOnlyOnModification = value;
			}
		}
		
		/// <summary>
		/// Gets or sets whether document modifications cause all characters to be autocapitalized, autolowercased, or left as is.
		/// </summary>
		[Category("Behavior")]
		[Description("Specifies how to modify the case of text that is inserted into the editor.")]
		[DefaultValue(CharacterCasing.Normal)]
		public CharacterCasing AutoCharacterCasing {
			get {return this.autoCharacterCasing;}
			set {
					this.autoCharacterCasing = value;
			}
		}
		
		/// <summary>
		/// Gets or sets whether text being manually entered from the Tab key based on indenting is converted to spaces.
		/// </summary>
		[Category("Behavior")]
		[Description("Whether to convert tabs to spaces when the Tab key is pressed or indenting occurs.")]
		[DefaultValue(false)]
		public bool AutoConvertTabsToSpaces {
			get {return this.autoConvertTabsToSpaces;}
			set {this.autoConvertTabsToSpaces = value;}
		}
		
		/// <summary>
		/// Gets or sets the base number to use when performing automatic line numbering.
		/// </summary>
		[Category("Appearance")]
		[Description("The base number to use when performing automatic line numbering for document lines.")]
		[DefaultValue(1)]
		public int AutoLineNumberingBase {
			get {return this.autoLineNumberingBase;}
			set {
				if (this.autoLineNumberingBase != value) {
					this.autoLineNumberingBase = value;
					this.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidateAll));
				}
			}
		}
		
		/// <summary>
		/// Gets or sets whether trimming of whitespace on pasting text is done automatically.
		/// </summary>
		[Category("Behavior")]
		[Description("Whether to automatically trim trailing whitespace on pasted text.")]
		[DefaultValue(false)]
		public bool AutoTrimTrailingWhitespaceOnPaste {
			get {return this.autoTrimTrailingWhitespaceOnPaste;}
			set {this.autoTrimTrailingWhitespaceOnPaste = value;}
		}
		
		/// <summary>
		/// Gets or sets whether trimming of whitespace on on a programmatic Text replacement is done automatically.
		/// </summary>
		[Category("Behavior")]
		[Description("Whether to automatically trim trailing whitespace on text that replaces the contents of the Document.")]
		[DefaultValue(false)]
		public bool AutoTrimTrailingWhitespaceOnTextReplacement {
			get {return this.autoTrimTrailingWhitespaceOnTextReplacement;}
			set {this.autoTrimTrailingWhitespaceOnTextReplacement = value;}
		}
		
		/// <summary>
		/// Performs case correction across the specified lines.
		/// </summary>
		/// <param name="startLineIndex">The index of the starting line.</param>
		/// <param name="endLineIndex">The index of the ending line.</param>
		/// <returns>The TextRange of the text that was corrected.</returns>
		public TextRange CaseCorrectText(int startLineIndex, int endLineIndex) {

			// Case correct starting at the specified line
			TextRange caseCorrectedTextRange = TextRange.Deleted;
			// Only tokens from the start of the first line to the end of the last line are
			// visited.
			int startOffset = this.documentLines[startLineIndex].StartOffset;
			int endOffset = this.documentLines[endLineIndex].EndOffset;
			int i = this.tokens.IndexOf(startOffset);
			if (i != -1) {
				while ((i < this.tokens.Count) && (this.tokens[i].StartOffset < endOffset)) {
					
					// Make sure the token has loose rules and auto-case correct applies
					if (this.tokens[i].HasFlag(LexicalParseFlags.LooseMatch)) {
						string autoCaseCorrectText = this.tokens[i].AutoCaseCorrectText;
						// The correction is applied only when its length equals the token length.
						// The buffer is then patched in place with no length change, so line
						// offsets and token offsets stay valid and no modification or undo entry
						// is created.
						if ((autoCaseCorrectText != null) && (autoCaseCorrectText.Length == this.tokens.GetTokenLength(i))) {

							// Track what was corrected
							if (caseCorrectedTextRange.IsDeleted)
								caseCorrectedTextRange = new TextRange(this.tokens[i].StartOffset, this.tokens.GetTokenEndOffset(i));
							else
								caseCorrectedTextRange = new TextRange(caseCorrectedTextRange.StartOffset, this.tokens.GetTokenEndOffset(i));

							// Turn off loose matching
							this.tokens[i].SetFlag(LexicalParseFlags.LooseMatch, false);
							
							// Replace the text
							this.textBuffer.Remove(this.tokens[i].StartOffset, autoCaseCorrectText.Length);
							this.textBuffer.Insert(this.tokens[i].StartOffset, autoCaseCorrectText);
						}
					}
					
					i++;
				}
			}
			
			return caseCorrectedTextRange;
		}

		/// <summary>
		/// Changes the color of all selection margin marked lines.
		/// </summary>
		/// <param name="from">The color to replace.</param>
		/// <param name="to">The new color.</param>
		public void ChangeSelectionMarginMarkColor(Color from, Color to) {
			// Only lines whose mark colour exactly equals from are changed.
			foreach (DocumentLine line in this.documentLines) {
				if (line.SelectionMarginMarkColor == from)
					line.SelectionMarginMarkColor = to;
			}
			
			// Invalidate the user interface
			this.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidatePaint));
		}
		
		/// <summary>
		/// Gets or sets whether to track the deleted tokens after each lexical parse operation
		///		in the TokenCollection.DeletedTokens collection.
		/// </summary>
		[Category("Behavior")]
		[Description("Whether to track the deleted tokens after each lexical parse operation in the TokenCollection.DeletedTokens collection.")]
		[DefaultValue(false)]
		public bool DeletedTokenTrackingEnabled {
			get {return this.deletedTokenTrackingEnabled;}
			set {this.deletedTokenTrackingEnabled = value;}
		}
		
		/// <summary>
		/// Deletes the specified text from the current document.
		/// </summary>
		/// <param name="type">A DocumentModificationType indicating the type of modification to perform.</param>
		/// <param name="textRange">The TextRange to delete.</param>
		/// <returns>true if the text was deleted; otherwise, false.</returns>
		public bool DeleteText(DocumentModificationType type, TextRange textRange) {
			return this.DeleteText(type, textRange.FirstOffset, textRange.AbsoluteLength);
		}
		
		/// <summary>
		/// Deletes the specified text from the current document.
		/// </summary>
		/// <param name="type">A DocumentModificationType indicating the type of modification to perform.</param>
		/// <param name="textRange">The TextRange to delete.</param>
		/// <param name="options">A bitwise combination of the DocumentModificationOptions values.</param>
		/// <returns>true if the text was deleted; otherwise, false.</returns>
		public bool DeleteText(DocumentModificationType type, TextRange textRange, DocumentModificationOptions options) {
			return this.DeleteText(type, textRange.FirstOffset, textRange.AbsoluteLength, options);
		}

		/// <summary>
		/// Deletes the specified text from the current document.
		/// </summary>
		/// <param name="type">A DocumentModificationType indicating the type of modification to perform.</param>
		/// <param name="offset">The offset at which to delete characters.</param>
		/// <param name="length">The number of characters to delete.</param>
		/// <returns>true if the text was deleted; otherwise, false.</returns>
		public bool DeleteText(DocumentModificationType type, int offset, int length) {
			return this.DeleteText(type, offset, length, DocumentModificationOptions.None);
		}
		
		/// <summary>
		/// Deletes the specified text from the current document.
		/// </summary>
		/// <param name="type">A DocumentModificationType indicating the type of modification to perform.</param>
		/// <param name="offset">The offset at which to delete characters.</param>
		/// <param name="length">The number of characters to delete.</param>
		/// <param name="options">A bitwise combination of the DocumentModificationOptions values.</param>
		/// <returns>true if the text was deleted; otherwise, false.</returns>
		public bool DeleteText(DocumentModificationType type, int offset, int length, DocumentModificationOptions options) {
			return this.DeleteText(type, offset, length, options, null);
		}
		
		/// <summary>
		/// Deletes the specified text from the current document.
		/// </summary>
		/// <param name="type">A DocumentModificationType indicating the type of modification to perform.</param>
		/// <param name="offset">The offset at which to delete characters.</param>
		/// <param name="length">The number of characters to delete.</param>
		/// <param name="options">A bitwise combination of the DocumentModificationOptions values.</param>
		/// <param name="source">The weak reference to the source of the modification.</param>
		/// <returns>true if the text was deleted; otherwise, false.</returns>
		internal bool DeleteText(DocumentModificationType type, int offset, int length, DocumentModificationOptions options, WeakReference source) {
			return this.BasicReplaceText(type, offset, length, string.Empty, options, source);
		}

		/// <summary>
		/// Releases the unmanaged resources used by an instance of the Document class and optionally releases
		///		the managed resources.
		/// </summary>
		/// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				// Get rid of line indicators
				if (this.lineIndicators != null) {
					this.lineIndicators = null;
				}
				
				// Get rid of span indicators
				if (this.spanIndicatorLayers != null) {
					this.spanIndicatorLayers = null;
				}
				
				// Get rid of undo/redo
				if (this.undoRedo != null) {
					this.undoRedo.Dispose();
					this.undoRedo = null;
				}
				
				// Get rid of textBuffer
				if (this.textBuffer != null) {
					this.textBuffer = null;
				}
				
				// Get rid of documentLines
				if (this.documentLines != null) {
					this.documentLines = null;
				}
				
				// Get rid of tokens
				if (this.tokens != null) {
					this.tokens = null;
				}
				
				// Unhook from the language and get rid of it
				if (this.language != null) {
					// The language outlives the document, so its Changed handler must be removed
					// or the document stays reachable.
					this.language.Changed -= this.language_Changed;
					this.language = null;
				}
			}
			
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Gets or sets name of the file currently loaded in the document.
		/// </summary>
		[Category("Data")]
		[Description("The name of the file currently loaded in the document.")]
		[DefaultValue(null)]
		public string Filename {
			get {return this.filename;}
			set {
				// Check if there is a change
				if (this.filename != value) {

					// Raise the OnFilenameChanging and OnFilenameChanged events
					this.language.OnDocumentFilenameChanging(this, EventArgs.Empty);
					this.filename = value;
					this.language.OnDocumentFilenameChanged(this, EventArgs.Empty);
					this.OnFilenameChanged(EventArgs.Empty);

				}
			}
		}
		
		/// <summary>
		/// Finds the next line indicator.
		/// </summary>
		/// <param name="startLineIndex">The document line index on which to begin searching.</param>
		/// <param name="name">The name of the desired indicator.</param>
		/// <returns>The next line indicator of the specified name, if found; otherwise, null.</returns>
		public LineIndicator FindNextLineIndicator(int startLineIndex, string name) {
			return this.FindNextLineIndicatorCore(startLineIndex, name, true);
		}
		
		/// <summary>
		/// Finds the next span indicator.
		/// </summary>
		/// <param name="layer">The layer on which to search.</param>
		/// <param name="startOffset">The offset on which to begin searching.</param>
		/// <param name="name">The name of the desired indicator.</param>
		/// <returns>The next span indicator of the specified name, if found; otherwise, null.</returns>
		public SpanIndicator FindNextSpanIndicator(SpanIndicatorLayer layer, int startOffset, string name) {
			return this.FindNextSpanIndicatorCore(layer, startOffset, name, true);
		}
		
		/// <summary>
		/// Finds the previous line indicator.
		/// </summary>
		/// <param name="startLineIndex">The document line index on which to begin searching.</param>
		/// <param name="name">The name of the desired indicator.</param>
		/// <returns>The previous line indicator of the specified name, if found; otherwise, null.</returns>
		public LineIndicator FindPreviousLineIndicator(int startLineIndex, string name) {
			return this.FindPreviousLineIndicatorCore(startLineIndex, name, true);
		}
		
		/// <summary>
		/// Finds the previous span indicator.
		/// </summary>
		/// <param name="layer">The layer on which to search.</param>
		/// <param name="startOffset">The offset on which to begin searching.</param>
		/// <param name="name">The name of the desired indicator.</param>
		/// <returns>The previous span indicator of the specified name, if found; otherwise, null.</returns>
		public SpanIndicator FindPreviousSpanIndicator(SpanIndicatorLayer layer, int startOffset, string name) {
			return this.FindPreviousSpanIndicatorCore(layer, startOffset, name, true);
		}
		
		/// <summary>
		/// Gets the DocumentFindReplace object belonging to this document.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DocumentFindReplace FindReplace {
			get {return this.findReplace;}
		}
		
		/// <summary>
		/// Gets or sets the footer text to append to the document's Text when building the code for the semantic parser service.
		/// </summary>
		[Category("Data")]
		[Description("The footer text to append to the end of the document's Text when building the code for the semantic parser service.")]
		[DefaultValue(null)]
		[Editor("QuaneniaSoftware.SyntaxEditor.Design.DocumentTextEditor, QuaneniaSoftware.SyntaxEditor.WinForms.Design", typeof(UITypeEditor))]
		public string FooterText {
			get {return this.footerText;}
			set {this.footerText = value;}
		}
		
		/// <summary>
		/// Gets the text being used to store the document.
		/// </summary>
		public StringBuilder GetCoreTextBuffer() {
			return this.textBuffer;
		}
		
		/// <summary>
		/// Gets the substring of the document, beginning at the specified offset and of the specified length.
		/// </summary>
		/// <param name="offset">The offset to begin retrieving text.</param>
		/// <param name="length">The number of characters to be retrieved.</param>
		/// <returns>The substring of the document.</returns>
		/// <remarks>This method uses LineTerminator.CarriageReturnNewline for the line terminator.  Use an overload to specify a different line terminator.</remarks>
		public string GetSubstring(int offset, int length) {
			return this.GetSubstring(new TextRange(offset, offset + length), LineTerminator.CarriageReturnNewline);
		}
		
		/// <summary>
		/// Gets the substring of the document, beginning at the specified offset and spanning the specified range.
		/// </summary>
		/// <param name="textRange">The TextRange to retrieve text for.</param>
		/// <returns>The substring of the document.</returns>
		/// <remarks>This method uses LineTerminator.CarriageReturnNewline for the line terminator.  Use an overload to specify a different line terminator.</remarks>
		public string GetSubstring(TextRange textRange) {
			return this.GetSubstring(textRange, LineTerminator.CarriageReturnNewline);
		}
		
		/// <summary>
		/// Gets the substring of the document, beginning at the specified offset and of the specified length.
		/// </summary>
		/// <param name="offset">The offset to begin retrieving text.</param>
		/// <param name="length">The number of characters to be retrieved.</param>
		/// <param name="lineTerminator">A LineTerminator representing the line terminator to use.</param>
		/// <returns>The substring of the document.</returns>
		public string GetSubstring(int offset, int length, LineTerminator lineTerminator) {
			return this.GetSubstring(new TextRange(offset, offset + length), lineTerminator);
		}
		
		/// <summary>
		/// Gets the substring of the document, beginning at the specified offset and spanning the specified range.
		/// </summary>
		/// <param name="textRange">The TextRange to retrieve text for.</param>
		/// <param name="lineTerminator">A LineTerminator representing the line terminator to use.</param>
		/// <returns>The substring of the document.</returns>
		public string GetSubstring(TextRange textRange, LineTerminator lineTerminator) {
			textRange.Validate(this);
			string lineTerminatorText = StringUtils.GetLineTerminatorText(lineTerminator);
			// The buffer stores lines ending with '\n' only, so Newline output needs no
			// conversion. Other terminators are substituted on the copy.
			if (lineTerminator == LineTerminator.Newline)
				return this.textBuffer.ToString(textRange.FirstOffset, textRange.AbsoluteLength);
			else if (this.textBufferLength > Document.StringReplaceLengthLimit) {
				StringBuilder builder = new StringBuilder(this.textBuffer.ToString(textRange.FirstOffset, textRange.AbsoluteLength));
				builder.Replace("\n", lineTerminatorText);
				return builder.ToString();
			}
			else
				return this.textBuffer.ToString(textRange.FirstOffset, textRange.AbsoluteLength).Replace("\n", lineTerminatorText);
		}
		
		/// <summary>
		/// Gets a substring of the document as HTML, beginning at the specified offset and spanning the specified range.
		/// </summary>
		/// <param name="exportType">The type of export to perform.</param>
		/// <param name="offset">The offset to begin retrieving text.</param>
		/// <param name="length">The number of characters to be retrieved.</param>
		/// <param name="lineTerminator">A LineTerminator representing the line terminator to use.</param>
		/// <returns>The substring of the document as HTML.</returns>
		public string GetSubstringAsHtml(HtmlExportType exportType, int offset, int length, LineTerminator lineTerminator) {
			return this.GetSubstringAsHtml(exportType, offset, length, lineTerminator, null);
		}

		/// <summary>
		/// Gets a substring of the document as HTML, beginning at the specified offset and spanning the specified range.
		/// </summary>
		/// <param name="exportType">The type of export to perform.</param>
		/// <param name="offset">The offset to begin retrieving text.</param>
		/// <param name="length">The number of characters to be retrieved.</param>
		/// <param name="lineTerminator">A LineTerminator representing the line terminator to use.</param>
		/// <param name="title">The title to use for the document.</param>
		/// <returns>The substring of the document as HTML.</returns>
		public string GetSubstringAsHtml(HtmlExportType exportType, int offset, int length, LineTerminator lineTerminator, string title) {
			
			// Create a hashtable of CSS style names mapped to a newly generated safe version of the name
			Hashtable styleNames = new Hashtable();
			
			// Create the XmlTextWriter to use to build the XML document
			MemoryStream stream = new MemoryStream();
			XmlTextWriter writer = new XmlTextWriter(stream, null);
			writer.Formatting = Formatting.Indented;

			// Start header, title, css section -- don't do for inline fragment
			if (exportType != HtmlExportType.InlineFragment) {
				writer.WriteStartDocument();
				writer.WriteStartElement("html");
				writer.WriteStartElement("head");
				writer.WriteElementString("title", title != null ? title : "Quanenia SyntaxEditor Document Text");
			}
			
			// Process for class-based export to CSS styles
			if (exportType == HtmlExportType.ClassBased) {

				// Write the CSS styles
				writer.WriteStartElement("style");
				writer.WriteString("\r\n");
				
				// Write styles for the language and child languages
				foreach (SyntaxLanguage child in SyntaxLanguage.GetLanguageCollection(this.language)) {
					foreach (HighlightingStyle highlightingStyle in child.HighlightingStyles) {
						string unfiltered = string.Format("{0}-{1}", child.Key, highlightingStyle.Key);
						if (!styleNames.ContainsKey(unfiltered)) {
							StringBuilder selectorBuilder = new StringBuilder();
							StringBuilder classNameBuilder = new StringBuilder();
							for (int i = 0; i < unfiltered.Length; i++) {
								char c = unfiltered[i];
								// Chars other than ASCII letters, digits and '-' are escaped in
								// two forms. selectorBuilder is a CSS escape for the selector. classNameBuilder
								// is an XML char reference for the class attribute. Example: '.'
								// becomes "\00002e" and "&#x002e;".
								if ((((c >= 'A') && (c <= 'Z')) || ((c >= 'a') && (c <= 'z')) || ((c >= '0') && (c <= '9')) || (c == '-'))) {
									selectorBuilder.Append(c);
									classNameBuilder.Append(c);
								}
								else {
									selectorBuilder.Append(@"\" + ((int)c).ToString("x6"));
									classNameBuilder.Append("&#x" + ((int)c).ToString("x4") + ";");
								}
							}

							styleNames[unfiltered] = classNameBuilder.ToString();

							writer.WriteString("\t\t." + selectorBuilder + " { " + highlightingStyle.GetCssStyleSpecification(child.BackColor) + "}\r\n");
						}
					}
				}
				writer.WriteEndElement();
			}
			
			if (exportType != HtmlExportType.InlineFragment) {
				writer.WriteEndElement();
				writer.WriteStartElement("body");
				writer.WriteStartElement("pre");
				writer.WriteRaw("<!--\r\n\r\nCode highlighting produced by Quanenia SyntaxEditor\r\nhttp://www.quaneniasoftware.com\r\n\r\n-->");
			}
			
			HighlightingStyle highlightingStyleRun = null;
			
			// Write main content
			TextStream textStream = this.GetTextStream(offset);
			while(textStream.Offset < offset + length) {
				IToken token = textStream.Token;
				string ch = textStream.ReadUnicodeCharacter();
				
				// Change highlighting as necessary
				if (token.StartOffset == textStream.Offset - 1) {
					SyntaxLanguage tokenLanguage = token.Language ?? this.language;
					HighlightingStyle tokenHighlightingStyle = tokenLanguage.GetHighlightingStyle(token);
					// Only tokens drawn in the default style can take a colour from an exportable
					// span indicator. The first such indicator wins.
					if (tokenHighlightingStyle.Key == "DefaultStyle") {
						IExportableSpanMarkup exportableSpanMarkup = this.SpanIndicatorLayers.GetIndicatorsForTextRange(token.TextRange, true).OfType<IExportableSpanMarkup>().FirstOrDefault();
						if ((exportableSpanMarkup != null) && (exportableSpanMarkup.ExportForeColor != Color.Empty)) {
							tokenHighlightingStyle = new HighlightingStyle("custom", "custom", exportableSpanMarkup.ExportForeColor, Color.Empty);
						}
					}

					if (!tokenHighlightingStyle.Equals(highlightingStyleRun)) {
						// Cut off previous span
						if (highlightingStyleRun != null)
							writer.WriteRaw("</span>");
						highlightingStyleRun = tokenHighlightingStyle;
						
						// Start new run span
						if (exportType == HtmlExportType.ClassBased) {
							// The class name is looked up from the map built above, keyed by
							// language key and style key. The style key comes from the language's
							// own style, not the span-indicator override.
							string cssClass = styleNames[string.Format("{0}-{1}", tokenLanguage.Key, tokenLanguage.GetHighlightingStyle(token).Key)].ToString();
							writer.WriteRaw(string.Format("<span class=\"{0}\">", cssClass));
						}
						else
							writer.WriteRaw(string.Format("<span style=\"{0}\">", highlightingStyleRun.GetCssStyleSpecification(tokenLanguage.BackColor)));
					}
				}
				
				// Write output
				switch (ch) {
					case "\n":
						if (exportType == HtmlExportType.InlineFragment) {
							writer.WriteStartElement("br");
							writer.WriteEndElement();
						}
						else
							writer.WriteString("\r\n");
						break;
					
					case " ":
						// Inline fragments use non-breaking spaces and <br> because they are
						// pasted without <pre>, where plain spaces and newlines would collapse.
						if (exportType == HtmlExportType.InlineFragment)
							writer.WriteCharEntity('\u00A0');
						else
							writer.WriteString(" ");
						break;

					case "\t":
						if (exportType == HtmlExportType.InlineFragment)
							for (int i = 0; i < this.tabSize; i++)
								writer.WriteCharEntity('\u00A0');
						else
							writer.WriteString(new string(' ', this.tabSize));
						break;
					
					default:
						// Single chars at or above 128 are written as char entities so the output
						// stays ASCII.
						if (ch.Length == 1 && ch[0] >= 128)
							writer.WriteCharEntity(ch[0]);
						else
							writer.WriteString(ch.ToString());
						break;
				}
			}
			
			// Cut off last span
			if (highlightingStyleRun != null)
				writer.WriteRaw("</span>");
			
			if (exportType != HtmlExportType.InlineFragment) {
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteEndDocument();
			}
			writer.Flush();

			stream.Position = 0;
			string xml = new StreamReader(stream).ReadToEnd();
			
			stream.Close();
			
			// The writer emits CRLF. It is converted afterwards for the requested terminator.
			if (lineTerminator == LineTerminator.CarriageReturn)
				return xml.Replace("\r\n", "\r");
			else if (lineTerminator == LineTerminator.CarriageReturnNewline)
				return xml;
			
			return xml.Replace("\r\n", "\n");
		}

		/// <summary>
		/// Gets a substring of the document as RTF, beginning at the specified offset and spanning the specified range.
		/// </summary>
		/// <param name="font">The font to use.</param>
		/// <param name="offset">The offset to begin retrieving text.</param>
		/// <param name="length">The number of characters to be retrieved.</param>
		/// <param name="lineTerminator">A LineTerminator representing the line terminator to use.</param>
		/// <returns>The substring of the document as RTF.</returns>
		public virtual string GetSubstringAsRtf(Font font, int offset, int length, LineTerminator lineTerminator) {
		
			// Get Token stream
			TextStream textStream = this.GetTextStream(offset);

			ArrayList colors = new ArrayList();
			int colorIndex = 0;
			
			StringBuilder body = new StringBuilder();
			HighlightingStyle currentHighlightingStyle = null;

			while(textStream.Offset < offset + length && !textStream.IsAtDocumentEnd) {
				IToken token = textStream.Token;
				char ch = textStream.ReadCharacter();
				
				// Change highlighting as necessary
				if ((currentHighlightingStyle==null) || (token.StartOffset == textStream.Offset - 1)) {
					HighlightingStyle highlightingStyle = this.language.GetHighlightingStyleInternal(token);
					if (!highlightingStyle.Equals(currentHighlightingStyle)) {
						// Cut off previous string
						if (currentHighlightingStyle != null) {
							// A closing group is emitted only when the run turned on something
							// beyond a foreground colour. Foreground is replaced by the next \cf.
							if ((!currentHighlightingStyle.BackColor.IsEmpty) || (currentHighlightingStyle.Bold == DefaultableBoolean.True) || (currentHighlightingStyle.Italic == DefaultableBoolean.True) || (currentHighlightingStyle.UnderlineStyle != HighlightingStyleLineStyle.None && currentHighlightingStyle.UnderlineStyle != HighlightingStyleLineStyle.Default)) {
								if (!currentHighlightingStyle.BackColor.IsEmpty)
									body.Append("\\chshdng0\\chcbpat0\\cb0");
								if (currentHighlightingStyle.Bold == DefaultableBoolean.True)
									body.Append(@"\b0");
								if (currentHighlightingStyle.Italic == DefaultableBoolean.True)
									body.Append(@"\i0");
								if (currentHighlightingStyle.UnderlineStyle != HighlightingStyleLineStyle.None && currentHighlightingStyle.UnderlineStyle != HighlightingStyleLineStyle.Default)
									body.Append(@"\ul0");
								body.Append(" ");
							}
						}
						
						currentHighlightingStyle = highlightingStyle;
						
						// Start new run (and track any new colors)
						colorIndex = colors.IndexOf(currentHighlightingStyle.ForeColor) + 1;
						if (colorIndex == 0) {
							colors.Add(currentHighlightingStyle.ForeColor);
							colorIndex = colors.Count;
						}
						body.Append(@"\cf" + colorIndex.ToString());
						if (!currentHighlightingStyle.BackColor.IsEmpty) {
							colorIndex = colors.IndexOf(currentHighlightingStyle.BackColor) + 1;
							if (colorIndex == 0) {
								colors.Add(currentHighlightingStyle.BackColor);
								colorIndex = colors.Count;
							}
							body.Append(@"\chshdng0\chcbpat" + colorIndex.ToString() + @"\cb" + colorIndex.ToString());
						}
						if (currentHighlightingStyle.Bold == DefaultableBoolean.True)
							body.Append(@"\b");
						if (currentHighlightingStyle.Italic == DefaultableBoolean.True)
							body.Append(@"\i");
						if (currentHighlightingStyle.UnderlineStyle != HighlightingStyleLineStyle.None && currentHighlightingStyle.UnderlineStyle != HighlightingStyleLineStyle.Default)
							body.Append(@"\ul");
						body.Append(" ");
					}
				}

				// Write output
				switch (ch) {
					case '\\':
						body.Append(@"\\");
						break;
					case '{':
						body.Append(@"\{");
						break;
					case '}':
						body.Append(@"\}");
						break;
					case '\n':
						body.Append(@"\par" + "\r\n");
						break;
					default:
						if (ch >= 128)	// Unicode character
							body.Append(@"\u" + ((int)ch).ToString() + " ");
						else
							body.Append(ch);
						break;
				}
			}
			
			// Cut off last span
			if (currentHighlightingStyle != null) {
				if ((!currentHighlightingStyle.BackColor.IsEmpty) || (currentHighlightingStyle.Bold == DefaultableBoolean.True) || (currentHighlightingStyle.Italic == DefaultableBoolean.True) || (currentHighlightingStyle.UnderlineStyle != HighlightingStyleLineStyle.None && currentHighlightingStyle.UnderlineStyle != HighlightingStyleLineStyle.Default)) {
					if (!currentHighlightingStyle.BackColor.IsEmpty)
						body.Append(@"\chshdng0\chcbpat0\cb0");
					if (currentHighlightingStyle.Bold == DefaultableBoolean.True)
						body.Append(@"\b0");
					if (currentHighlightingStyle.Italic == DefaultableBoolean.True)
						body.Append(@"\i0");
					if (currentHighlightingStyle.UnderlineStyle != HighlightingStyleLineStyle.None && currentHighlightingStyle.UnderlineStyle != HighlightingStyleLineStyle.Default)
						body.Append(@"\ul0");
					body.Append(" ");
				}
			}
			
			// Colors
			StringBuilder colortbl = new StringBuilder();
			colortbl.Append(@"{\colortbl;");
			foreach (Color color in colors) {
				colortbl.AppendFormat("\\red{0}\\green{1}\\blue{2};", color.R, color.G, color.B);
			}
			colortbl.Append("}");

			// Actually build up the string
			string rtf = string.Format(@"{0}{1}{2}"+"\r\n"+@"\f0\fs{3}\uc0 {4}{5}", "{" + @"\rtf\ansi", "{" + @"\fonttbl{\f0 " + font.FontFamily.Name + ";}}", colortbl, Math.Round(font.SizeInPoints) * 2d, body, "}");
			if (lineTerminator == LineTerminator.CarriageReturn)
				return rtf.Replace("\r\n", "\r");
			else if (lineTerminator == LineTerminator.CarriageReturnNewline)
				return rtf;
			
			return rtf.Replace("\r\n", "\n");
		}
		
		/// <summary>
		/// Gets the entire text of the document using the specified line terminator.
		/// </summary>
		/// <param name="lineTerminator">A LineTerminator representing the line terminator to use.</param>
		/// <returns>The text of the document as a string.</returns>
		public string GetText(LineTerminator lineTerminator) {
			string lineTerminatorText = StringUtils.GetLineTerminatorText(lineTerminator);
			// Same terminator handling as GetSubstring, over the whole buffer.
			if (lineTerminator == LineTerminator.Newline)
				return this.textBuffer.ToString();
			else if (this.textBufferLength > Document.StringReplaceLengthLimit) {
				StringBuilder builder = new StringBuilder(this.textBuffer.ToString());
				builder.Replace("\n", lineTerminatorText);
				return builder.ToString();
			}
			else
				return this.textBuffer.ToString().Replace("\n", lineTerminatorText);
		}
		
		/// <summary>
		/// Gets the entire text of the document as HTML.
		/// </summary>
		/// <param name="exportType">The type of export to perform.</param>
		/// <param name="lineTerminator">A LineTerminator representing the line terminator to use.</param>
		/// <returns>The XML text of the document as a string.</returns>
		public string GetTextAsHtml(HtmlExportType exportType, LineTerminator lineTerminator) {
			return this.GetSubstringAsHtml(exportType, 0, this.Length, lineTerminator);
		}
		
		/// <summary>
		/// Gets the entire text of the document as HTML.
		/// </summary>
		/// <param name="exportType">The type of export to perform.</param>
		/// <param name="lineTerminator">A LineTerminator representing the line terminator to use.</param>
		/// <param name="title">The title to use for the document.</param>
		/// <returns>The XML text of the document as a string.</returns>
		public string GetTextAsHtml(HtmlExportType exportType, LineTerminator lineTerminator, string title) {
			return this.GetSubstringAsHtml(exportType, 0, this.Length, lineTerminator, title);
		}
		
		/// <summary>
		/// Gets the entire text of the document as RTF.
		/// </summary>
		/// <param name="font">The font to use.</param>
		/// <param name="lineTerminator">A LineTerminator representing the line terminator to use.</param>
		/// <returns>The RTF text of the document as a string.</returns>
		public string GetTextAsRtf(Font font, LineTerminator lineTerminator) {
			return this.GetSubstringAsRtf(font, 0, this.Length, lineTerminator);
		}

		/// <summary>
		/// Gets an object that contains all the text statistics for the current document.
		/// </summary>
		/// <returns>A TextStatistics containing all the text statistics, if any.</returns>
		public TextStatistics GetTextStatistics() {
			// Find the main language
			TextStatistics mainTextStatistics = this.language.TextStatistics;
			if (mainTextStatistics != null) {
				mainTextStatistics.CalculateStatistics(this, new TextRange(0, this.textBufferLength));
			}
			
			return mainTextStatistics;
		}
		
		/// <summary>
		/// Gets a TextStream object to easily loop through characters in the current document.
		/// </summary>
		/// <param name="offset">The offset at which to begin reading characters.</param>
		/// <returns>A TextStream.</returns>
		public TextStream GetTextStream(int offset) {
			return new TextStream(this, offset);
		}

		/// <summary>
		/// Gets a TokenStream object to easily loop through tokens in the current document.
		/// </summary>
		/// <param name="tokenIndex">The index of the token at which to begin reading tokens.</param>
		/// <returns>A TokenStream.</returns>
		public TokenStream GetTokenStream(int tokenIndex) {
			return new TokenStream(this.tokens, tokenIndex);
		}

		/// <summary>
		/// Gets a TokenStream object to easily loop through tokens in the current document.
		/// </summary>
		/// <param name="token">The token at which to begin reading tokens.</param>
		/// <returns>A TokenStream.</returns>
		public TokenStream GetTokenStream(IToken token) {
			int index = this.tokens.IndexOf(token.StartOffset);
			if (index != -1)
				return this.GetTokenStream(index);
			
			return null;
		}

		/// <summary>
		/// Gets the text of a token.
		/// </summary>
		/// <param name="token">A Token.</param>
		/// <returns>The text of the token.</returns>
		public string GetTokenText(IToken token) {
			// Use LineTerminator.Newline since we are doing internal logic
			if (token.StartOffset < this.Length)
				return this.GetSubstring(token.StartOffset, token.Length, LineTerminator.Newline);
			// A token at the end of the document has no text, and '\0' stands for it here.
			return "\0";
		}
		
		/// <summary>
		/// Gets the word text at the specified offset.
		/// </summary>
		/// <param name="offset">An offset in the document.</param>
		/// <returns>The text of the word containing the offset.</returns>
		public string GetWordText(int offset) {
			// Use LineTerminator.Newline since we are doing internal logic
			return this.GetSubstring(this.GetWordTextRange(offset), LineTerminator.Newline);
		}
		
		/// <summary>
		/// Gets the word TextRange at the specified offset.
		/// </summary>
		/// <param name="offset">An offset in the document.</param>
		/// <returns>A TextRange containing the range of the word containing the offset.</returns>
		public TextRange GetWordTextRange(int offset) {
			// Find next ending word break
			int tempEndOffset = this.language.WordBreakFinder.FindCurrentWordEnd(this, offset);
			
			// Find previous starting word break
			int tempStartOffset = this.language.WordBreakFinder.FindCurrentWordStart(this, tempEndOffset);

			// Return our range
			return new TextRange(tempStartOffset, tempEndOffset);
		}

		/// <summary>
		/// Gets the GUID of the document.
		/// </summary>
		/// <remarks>
		/// Notification of GUID changes are not supported.
		/// </remarks>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string Guid {
			get {return this.guid;}
		}

		/// <summary>
		/// Gets whether the document has content.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool HasContent {
			get {return (this.textBufferLength > 0);}
		}

		/// <summary>
		/// Gets or sets the header text to append to the document's Text when building the code for the semantic parser service.
		/// </summary>
		[Category("Data")]
		[Description("The header text to append to the start of the document's Text when building the code for the semantic parser service.")]
		[DefaultValue(null)]
		[Editor("QuaneniaSoftware.SyntaxEditor.Design.DocumentTextEditor, QuaneniaSoftware.SyntaxEditor.WinForms.Design", typeof(UITypeEditor))]
		public string HeaderText {
			get {return this.headerText;}
			set {this.headerText = value;}
		}

		/// <summary>
		/// Inserts text into the document.
		/// </summary>
		/// <param name="type">A DocumentModificationType indicating the type of modification to perform.</param>
		/// <param name="offset">A zero-based offset at which the modification should start.</param>
		/// <param name="text">The text to insert.</param>
		/// <returns>true if the modification occurred; otherwise, false.</returns>
		public bool InsertText(DocumentModificationType type, int offset, string text) {
			return this.InsertText(type, offset, text, DocumentModificationOptions.None);
		}
		
		/// <summary>
		/// Inserts text into the document.
		/// </summary>
		/// <param name="type">A DocumentModificationType indicating the type of modification to perform.</param>
		/// <param name="offset">A zero-based offset at which the modification should start.</param>
		/// <param name="text">The text to insert.</param>
		/// <param name="options">A bitwise combination of the DocumentModificationOptions values.</param>
		/// <returns>true if the modification occurred; otherwise, false.</returns>
		public bool InsertText(DocumentModificationType type, int offset, string text, DocumentModificationOptions options) {
			return this.InsertText(type, offset, text, options, null);
		}
		
		/// <summary>
		/// Inserts text into the document.
		/// </summary>
		/// <param name="type">A DocumentModificationType indicating the type of modification to perform.</param>
		/// <param name="offset">A zero-based offset at which the modification should start.</param>
		/// <param name="text">The text to insert.</param>
		/// <param name="options">A bitwise combination of the DocumentModificationOptions values.</param>
		/// <param name="source">The weak reference to the source of the modification.</param>
		/// <returns>true if the modification occurred; otherwise, false.</returns>
		internal bool InsertText(DocumentModificationType type, int offset, string text, DocumentModificationOptions options, WeakReference source) {
			return this.BasicReplaceText(type, offset, 0, text, options, source);
		}

		/// <summary>
		/// Invalidates the current document's paint.
		/// </summary>
		public void InvalidatePaint() {
			this.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidatePaint));
		}
		
		/// <summary>
		/// Indicates whether selection in the specified text range is read-only.
		/// </summary>
		/// <param name="textRange">The TextRange to test.</param>
		/// <returns>true if the text is read-only; otherwise, false.</returns>
		public bool IsTextRangeReadOnly(TextRange textRange) {
			// Check read-only flag
			if (this.readOnly)
				return true;
			
			// Check the "Read-only" layer
			SpanIndicatorLayer layer = this.spanIndicatorLayers["Read-only"];
			if (layer != null) {
				// Read-only regions are span indicators in the layer named "Read-only". Any
				// overlap blocks the edit.
				if (layer.OverlapsWith(textRange.NormalizedTextRange))
					return true;
			}
			
			return false;
		}

		/// <summary>
		/// Gets or sets the SyntaxLanguage that is currently loaded.
		/// </summary>
		[Category("Data")]
		[Description("The SyntaxLanguage that is currently loaded.")]
		public SyntaxLanguage Language {
			get {return this.language;}
			set {
				// A document always has a language. Use ResetLanguage for plain text instead of
				// null.
				if (value == null) {
					throw new ArgumentNullException();
				}
				
				if (this.language != value) {
					this.OnSyntaxLanguageLoading(new SyntaxLanguageEventArgs(value));
					
					// Unhook from any old language
					if (this.language != null)
						this.language.Changed -= this.language_Changed;

					// Store the new language
					this.language = value;
					if (this.language != null)
						this.language.Changed += this.language_Changed;

					// Clear semantic parse data
					this.SemanticParseData = null;

					this.OnSyntaxLanguageLoaded(new SyntaxLanguageEventArgs(value));
					// The constructor sets the language before the collections exist. initialized
					// is still false then, so Reparse is skipped.
					if (this.initialized)
						this.Reparse();
				}
			}
		}

		/// <summary>
		/// Resets the Language property to its default value.
		/// </summary>
		public virtual void ResetLanguage() {
			this.Language = SyntaxLanguage.PlainText;
		}
		
		/// <summary>
		/// Indicates whether the Language property needs to be serialized.
		/// </summary>
		public virtual bool ShouldSerializeLanguage() {
			return !(this.Language is PlainTextSyntaxLanguage);
		}

		/// <summary>
		/// Gets or sets an arbitrary object for use by language objects.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object LanguageData {
			get {return this.languageData;}
			set {this.languageData = value;}
		}
		
		/// <summary>
		/// Gets the number of characters in the document, excluding any carriage-returns (but including newlines).
		/// </summary>
		[Category("Data")]
		[Description("The number of characters in the document, excluding any carriage-returns but including newlines.")]
		public int Length {
			get {return this.textBufferLength;}
		}
		
		/// <summary>
		/// Gets or sets whether lexical parsing is enabled for the document.
		/// </summary>
		/// <remarks>
		/// Disabling lexical parsing clears all tokens and outlining for the document.
		/// </remarks>
		[Category("Behavior")]
		[Description("Whether lexical parsing is enabled for the document.")]
		[DefaultValue(true)]
		public bool LexicalParsingEnabled {
			get {return this.lexicalParsingEnabled;}
			set {
				if (this.lexicalParsingEnabled != value) {
					this.lexicalParsingEnabled = value;
					if (this.lexicalParsingEnabled) {
						this.Reparse();
					}
					else {
						// Disabling lexing drops tokens and outlining at once. Re-enabling relexes
						// everything.
						this.tokens.Clear();
						this.outlining.Clear();
						this.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidateAll));
					}
				}
			}
		}
		
		/// <summary>
		/// Gets the collection of line indicators.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DocumentLineIndicatorCollection LineIndicators {
			get {return this.lineIndicators;}
		}
		
		/// <summary>
		/// Gets or sets whether document line modifications are visibly marked.
		/// </summary>
		[Category("Appearance")]
		[Description("Whether line modification marking is enabled.")]
		[DefaultValue(false)]
		public bool LineModificationMarkingEnabled {
			get {return this.lineModificationMarkingEnabled;}
			set {
				if (this.lineModificationMarkingEnabled != value) {
					this.lineModificationMarkingEnabled = value;
					this.undoRedo.NotifyLineModificationMarkingEnabledChanged();
					this.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidatePaint));
				}
			}
		}
		
		/// <summary>
		/// Gets the collection of lines.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DocumentLineCollection Lines {
			get {return this.documentLines;}
		}

		/// <summary>
		/// Loads the document from the specified file.
		/// </summary>
		/// <param name="path">The name of the file to open for reading.</param>
		/// <returns>A LineTerminator representing how the file was parsed (auto-detected).</returns>
		public LineTerminator LoadFile(string path) {
			// Filename is set before Text so that language handlers for the filename change run
			// before the text is parsed.
			this.Filename = path;
			string text = string.Empty;
			using(StreamReader streamReader = File.OpenText(path)) {
				text = streamReader.ReadToEnd();
			}
			this.Text = text;
			
			// The terminator is detected on the raw text, before it is stored as '\n'-only.
			return StringUtils.GetLineTerminator(text);
		}
		
		/// <summary>
		/// Loads the document from a file using the specified encoding.
		/// </summary>
		/// <param name="path">The path of the file to open.</param>
		/// <param name="encoding">An encoding to use to read the file</param>
		/// <returns>A LineTerminator representing how the file was parsed (auto-detected).</returns>
		public LineTerminator LoadFile(string path, Encoding encoding) {
			this.Filename = path;
			LineTerminator terminator = LineTerminator.CarriageReturnNewline;
			using (FileStream stream = File.OpenRead(path)) {
				terminator = this.LoadFile(stream, encoding);
			}
			
			return terminator;
		}
		
		/// <summary>
		/// Loads the document from the specified stream.
		/// </summary>
		/// <param name="stream">The Stream from which to retrieve text.</param>
		/// <param name="encoding">The encoding to use for the source file.</param>
		/// <returns>A LineTerminator representing how the file was parsed (auto-detected).</returns>
		public LineTerminator LoadFile(Stream stream, Encoding encoding) {
			// Read the file
			string text = new StreamReader(stream, encoding).ReadToEnd();
			this.Text = text;
			
			return StringUtils.GetLineTerminator(text);
		}
		
		/// <summary>
		/// Loads the language definition from an XML file.
		/// </summary>
		/// <param name="filename">The name of the XML file containing the language definition.</param>
		/// <param name="encryptionKey">The encryption key of the XML data.</param>
		public void LoadLanguageFromXml(string filename, int encryptionKey) {
			this.Language = DynamicSyntaxLanguage.LoadFromXml(filename, encryptionKey);
		}
		
		/// <summary>
		/// Loads the language definition from an XML file.
		/// </summary>
		/// <param name="stream">A Stream object containing the language definition.</param>
		/// <param name="encryptionKey">The encryption key of the XML data.</param>
		public void LoadLanguageFromXml(Stream stream, int encryptionKey) {
			this.Language = DynamicSyntaxLanguage.LoadFromXml(stream, encryptionKey);
		}
		
		/// <summary>
		/// Gets or sets whether the document has been modified.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Modified {
			get {return this.modified;}
			set {
				if (this.modified != value) {
					this.modified = value;
					
					// Clearing Modified marks the undo position as the save point and forgets the
					// last edit range.
					if (!this.modified) {
						this.lastModificationTextRange = TextRange.Deleted;
						this.undoRedo.MarkAsSavePoint();
					}
					this.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidatePaint));
					this.OnModifiedChanged(EventArgs.Empty);
				}
			}
		}
		
		/// <summary>
		/// Gets or sets whether the control is a multiline text box.
		/// </summary>
		[Category("Behavior")]
		[Description("Whether the control is a multiline text box control.")]
		[DefaultValue(true)]
		public bool Multiline {
			get {return this.multiline;}
			set {
				if (this.multiline != value) {
					this.multiline = value;
					// Leaving multiline mode keeps only the first line, and only if more text
					// follows it.
					if ((!this.multiline) && (this.documentLines[0].EndOffset != this.Length)) {
						// Reset the text to just the first line
						this.Text = this.documentLines[0].Text;
					}
					this.OnMultilineChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Converts the specified offset to a DocumentPosition.
		/// </summary>
		/// <param name="offset">An offset within the document.</param>
		/// <returns>A DocumentPosition corresponding to the offset.</returns>
		public DocumentPosition OffsetToPosition(int offset) {
			if ((offset == -1) || (this.documentLines == null))
				return DocumentPosition.Empty;
			
			int lineIndex = this.documentLines.IndexOf(offset);
			
			return new DocumentPosition(lineIndex, offset - this.documentLines[lineIndex].StartOffset);
		}

		/// <summary>
		/// Raises the Document.AutomaticOutliningComplete event.
		/// </summary>
		/// <param name="e">DocumentModificationEventArgs that contains the event data.</param>
		protected void OnAutomaticOutliningComplete(DocumentModificationEventArgs e) {
			if (this.AutomaticOutliningComplete != null)
				this.AutomaticOutliningComplete(this, e);
		}

		/// <summary>
		/// Raises the FilenameChanged event.
		/// </summary>
		/// <param name="e">An EventArgs that contains the event data.</param>
		protected virtual void OnFilenameChanged(EventArgs e) {
			if (this.FilenameChanged != null)
				this.FilenameChanged(this, e);
		}

		/// <summary>
		/// Raises the Document.IndicatorAdded event.
		/// </summary>
		/// <param name="e">IndicatorEventArgs that contains the event data.</param>
		protected internal virtual void OnIndicatorAdded(IndicatorEventArgs e) {
			if (this.IndicatorAdded != null)
				this.IndicatorAdded(this, e);
		}

		/// <summary>
		/// Raises the Document.IndicatorRemoved event.
		/// </summary>
		/// <param name="e">IndicatorEventArgs that contains the event data.</param>
		protected internal virtual void OnIndicatorRemoved(IndicatorEventArgs e) {
			if (this.IndicatorRemoved != null)
				this.IndicatorRemoved(this, e);
		}

		/// <summary>
		/// Raises the Document.IndicatorResized event.
		/// </summary>
		/// <param name="e">IndicatorEventArgs that contains the event data.</param>
		protected internal virtual void OnIndicatorResized(IndicatorEventArgs e) {
			if (this.IndicatorResized != null)
				this.IndicatorResized(this, e);
		}

		/// <summary>
		/// Raises the ModifiedChanged event.
		/// </summary>
		/// <param name="e">An EventArgs that contains the event data.</param>
		protected virtual void OnModifiedChanged(EventArgs e) {
			if (this.ModifiedChanged != null)
				this.ModifiedChanged(this, e);
		}
		
		/// <summary>
		/// Raises the MultilineChanged event.
		/// </summary>
		/// <param name="e">An EventArgs that contains the event data.</param>
		protected virtual void OnMultilineChanged(EventArgs e) {
			if (this.MultilineChanged != null)
				this.MultilineChanged(this, e);
		}

		/// <summary>
		/// Raises the Document.OutliningModeChanged event.
		/// </summary>
		/// <param name="e">EventArgs that contains the event data.</param>
		protected internal virtual void OnOutliningModeChanged(EventArgs e) {
			if (this.OutliningModeChanged != null)
				this.OutliningModeChanged(this, e);
		}
		
		/// <summary>
		/// Raises the Document.OutliningNodeExpandedChanged event.
		/// </summary>
		/// <param name="e">OutliningNodeEventArgs that contains the event data.</param>
		protected internal virtual void OnOutliningNodeExpandedChanged(OutliningNodeEventArgs e) {
			if (this.OutliningNodeExpandedChanged != null)
				this.OutliningNodeExpandedChanged(this, e);
		}

		/// <summary>
		/// Raises the Document.PreTextChanging event.
		/// </summary>
		/// <param name="e">DocumentModificationEventArgs that contains the event data.</param>
		private void OnPreTextChanging(DocumentModificationEventArgs e) {
			if (this.PreTextChanging != null)
				this.PreTextChanging(this, e);
		}
		
		/// <summary>
		/// Raises the OnSemanticParseDataChanged event.
		/// </summary>
		/// <param name="e">An EventArgs that contains the event data.</param>
		protected virtual void OnSemanticParseDataChanged(EventArgs e) {
			if (this.SemanticParseDataChanged != null)
				this.SemanticParseDataChanged(this, e);
		}

		/// <summary>
		/// Raises the OnSyntaxLanguageChanged event.
		/// </summary>
		/// <param name="e">A SyntaxLanguageEventArgs that contains the event data.</param>
		protected virtual void OnSyntaxLanguageChanged(SyntaxLanguageEventArgs e) {
			if (this.SyntaxLanguageChanged != null)
				this.SyntaxLanguageChanged(this, e);
		}

		/// <summary>
		/// Raises the OnSyntaxLanguageLoaded event.
		/// </summary>
		/// <param name="e">A SyntaxLanguageEventArgs that contains the event data.</param>
		protected virtual void OnSyntaxLanguageLoaded(SyntaxLanguageEventArgs e) {
			if (this.SyntaxLanguageLoaded != null)
				this.SyntaxLanguageLoaded(this, e);
		}

		/// <summary>
		/// Raises the OnSyntaxLanguageLoading event.
		/// </summary>
		/// <param name="e">A SyntaxLanguageLanguageEventArgs that contains the event data.</param>
		protected virtual void OnSyntaxLanguageLoading(SyntaxLanguageEventArgs e) {
			if (this.SyntaxLanguageLoading != null)
				this.SyntaxLanguageLoading(this, e);
		}

		/// <summary>
		/// Raises the Document.TextChanged event.
		/// </summary>
		/// <param name="e">DocumentModificationEventArgs that contains the event data.</param>
		protected virtual void OnTextChanged(DocumentModificationEventArgs e) {
			if (this.TextChanged != null)
				this.TextChanged(this, e);
		}

		/// <summary>
		/// Raises the Document.TextChanging event.
		/// </summary>
		/// <param name="e">DocumentModificationEventArgs that contains the event data.</param>
		protected virtual void OnTextChanging(DocumentModificationEventArgs e) {
			if (this.TextChanging != null)
				this.TextChanging(this, e);
		}

		/// <summary>
		/// Raises the UndoRedoStateChanged event.
		/// </summary>
		/// <param name="e">An UndoRedoStateChangedEventArgs that contains the event data.</param>
		protected internal virtual void OnUndoRedoStateChanged(UndoRedoStateChangedEventArgs e) {
			if (this.UndoRedoStateChanged != null)
				this.UndoRedoStateChanged(this, e);
		}
		
		/// <summary>
		/// Gets an object that manages the outlining of the document.
		/// </summary>
		[Category("Data")]
		[Description("An object that manages the outlining of the document.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Outlining Outlining {
			get {return this.outlining;}
		}
		
		/// <summary>
		/// Converts the specified DocumentPosition to an offset.
		/// </summary>
		/// <param name="position">A DocumentPosition within the document.</param>
		/// <returns>The offset corresponding to the DocumentPosition.</returns>
		public int PositionToOffset(DocumentPosition position) {
			if ((position.IsEmpty) || (this.documentLines == null))
				return -1;

			DocumentLine documentLine = this.documentLines[position.Line];

			// A character index past the line end is clamped to the line end.
			return documentLine.StartOffset + (position.Character < documentLine.Length ? position.Character : documentLine.Length);
		}
		
		/// <summary>
		/// Gets or sets whether text in the document is allowed to be modified.
		/// </summary>
		[Category("Behavior")]
		[Description("Controls whether text in the document can be changed.")]
		[DefaultValue(false)]
		public bool ReadOnly {
			get {return this.readOnly;}
			set {
				if(this.readOnly != value) {
					this.readOnly = value;
					this.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidatePaint));
				}
			}
		}
		
		/// <summary>
		/// Reparses all the content in this document.
		/// </summary>
		public void Reparse() {
			this.ReparseCore(true);
		}

		/// <summary>
		/// Replaces the text in the specified TextRange in the current document.
		/// </summary>
		/// <param name="type">A DocumentModificationType indicating the type of modification to perform.</param>
		/// <param name="textRange">The TextRange to replace.</param>
		/// <param name="text">The text that will replace the deleted text.</param>
		/// <returns>true if the text was replaced; otherwise, false.</returns>
		public bool ReplaceText(DocumentModificationType type, TextRange textRange, string text) {
			return this.ReplaceText(type, textRange.FirstOffset, textRange.AbsoluteLength, text);
		}
		
		/// <summary>
		/// Replaces the text in the specified TextRange in the current document.
		/// </summary>
		/// <param name="type">A DocumentModificationType indicating the type of modification to perform.</param>
		/// <param name="textRange">The TextRange to replace.</param>
		/// <param name="text">The text that will replace the deleted text.</param>
		/// <param name="options">A bitwise combination of the DocumentModificationOptions values.</param>
		/// <returns>true if the text was replaced; otherwise, false.</returns>
		public bool ReplaceText(DocumentModificationType type, TextRange textRange, string text, DocumentModificationOptions options) {
			return this.ReplaceText(type, textRange.FirstOffset, textRange.AbsoluteLength, text, options);
		}

		/// <summary>
		/// Replaces the text in the current document.
		/// </summary>
		/// <param name="type">A DocumentModificationType indicating the type of modification to perform.</param>
		/// <param name="offset">The offset at which to begin deleting characters.</param>
		/// <param name="length">The number of characters to delete.</param>
		/// <param name="text">The text that will replace the deleted text.</param>
		/// <returns>true if the text was replaced; otherwise, false.</returns>
		public bool ReplaceText(DocumentModificationType type, int offset, int length, string text) {
			return this.ReplaceText(type, offset, length, text, DocumentModificationOptions.None);
		}
		
		/// <summary>
		/// Replaces the text in the current document.
		/// </summary>
		/// <param name="type">A DocumentModificationType indicating the type of modification to perform.</param>
		/// <param name="offset">The offset at which to begin deleting characters.</param>
		/// <param name="length">The number of characters to delete.</param>
		/// <param name="text">The text that will replace the deleted text.</param>
		/// <param name="options">A bitwise combination of the DocumentModificationOptions values.</param>
		/// <returns>true if the text was replaced; otherwise, false.</returns>
		public bool ReplaceText(DocumentModificationType type, int offset, int length, string text, DocumentModificationOptions options) {
			return this.ReplaceText(type, offset, length, text, options, null);
		}
		
		/// <summary>
		/// Replaces the text in the current document.
		/// </summary>
		/// <param name="type">A DocumentModificationType indicating the type of modification to perform.</param>
		/// <param name="offset">The offset at which to begin deleting characters.</param>
		/// <param name="length">The number of characters to delete.</param>
		/// <param name="text">The text that will replace the deleted text.</param>
		/// <param name="options">A bitwise combination of the DocumentModificationOptions values.</param>
		/// <param name="source">The weak reference that represents the source of the operation.</param>
		/// <returns>true if the text replacement occurred; otherwise, false.</returns>
		internal bool ReplaceText(DocumentModificationType type, int offset, int length, string text, DocumentModificationOptions options, WeakReference source) {
			return this.BasicReplaceText(type, offset, length, text, options, source);
		}

		/// <summary>
		/// Saves the document using the specified file.
		/// </summary>
		/// <param name="path">The path to save the document.</param>
		/// <param name="lineTerminator">A LineTerminator representing the line terminator to use.</param>
		public void SaveFile(string path, LineTerminator lineTerminator) {
			using(StreamWriter streamWriter = File.CreateText(path)) {
				streamWriter.Write(this.GetText(lineTerminator));
				streamWriter.Flush();
			}
		}
		
		/// <summary>
		/// Saves the document using the specified file using the specified encoding.
		/// </summary>
		/// <param name="path">The path to save the document.</param>
		/// <param name="encoding">An encoding to use when writing text.</param>
		/// <param name="lineTerminator">A LineTerminator representing the line terminator to use.</param>
		public void SaveFile(string path, Encoding encoding, LineTerminator lineTerminator) {
			using (FileStream stream = File.Create(path)) {
				this.SaveFile(stream, encoding, lineTerminator);
			}
		}

		/// <summary>
		/// Saves the document to the specified stream using the specified encoding.
		/// </summary>
		/// <param name="stream">The Stream in which to save text.</param>
		/// <param name="encoding">An encoding to use when writing text.</param>
		/// <param name="lineTerminator">A LineTerminator representing the line terminator to use.</param>
		public void SaveFile(Stream stream, Encoding encoding, LineTerminator lineTerminator) {
			StreamWriter streamWriter = new StreamWriter(stream, encoding);
			streamWriter.Write(this.GetText(lineTerminator));
			streamWriter.Flush();
		}

		/// <summary>
		/// Saves the document as HTML using the specified file.
		/// </summary>
		/// <param name="path">The path to save the document.</param>
		/// <param name="exportType">The type of export to perform.</param>
		/// <param name="lineTerminator">A LineTerminator representing the line terminator to use.</param>
		public void SaveFileAsHtml(string path, HtmlExportType exportType, LineTerminator lineTerminator) {
			this.SaveFileAsHtml(path, exportType, lineTerminator, null);
		}
		
		/// <summary>
		/// Saves the document as HTML using the specified file.
		/// </summary>
		/// <param name="path">The path to save the document.</param>
		/// <param name="exportType">The type of export to perform.</param>
		/// <param name="lineTerminator">A LineTerminator representing the line terminator to use.</param>
		/// <param name="title">The title to use for the document.</param>
		public void SaveFileAsHtml(string path, HtmlExportType exportType, LineTerminator lineTerminator, string title) {
			using(StreamWriter streamWriter = File.CreateText(path)) {
				streamWriter.Write(this.GetTextAsHtml(exportType, lineTerminator, title));
				streamWriter.Flush();
			}
		}

		/// <summary>
		/// Saves the document as RTF using the specified file.
		/// </summary>
		/// <param name="path">The path to save the document.</param>
		/// <param name="font">The font to use.</param>
		/// <param name="lineTerminator">A LineTerminator representing the line terminator to use.</param>
		public void SaveFileAsRtf(string path, Font font, LineTerminator lineTerminator) {
			using(StreamWriter streamWriter = File.CreateText(path)) {
				streamWriter.Write(this.GetTextAsRtf(font, lineTerminator));
				streamWriter.Flush();
			}
		}
		
		/// <summary>
		/// Saves the language definition to an XML file.
		/// </summary>
		/// <param name="path">The path to save the language.</param>
		/// <param name="encryptionKey">The encryption key of the XML data.</param>
		public void SaveLanguageToXml(string path, int encryptionKey) {
			if (this.language is DynamicSyntaxLanguage) {
				((DynamicSyntaxLanguage)this.language).SaveToXml(path, encryptionKey);
			}
			else
				throw new ApplicationException("Languages that do not inherit from QuaneniaSoftware.SyntaxEditor.Addons.Dynamic.DynamicSyntaxLanguage cannot be saved to XML.");
		}
		
		/// <summary>
		/// Saves the language definition to an XML file to a stream.
		/// </summary>
		/// <param name="stream">A Stream object containing the language definition.</param>
		/// <param name="encryptionKey">The encryption key of the XML data.</param>
		public void SaveLanguageToXml(Stream stream, int encryptionKey) {
			if (this.language is DynamicSyntaxLanguage) {
				((DynamicSyntaxLanguage)this.language).SaveToXml(stream, encryptionKey);
			}
			else
				throw new ApplicationException("Languages that do not inherit from QuaneniaSoftware.SyntaxEditor.Addons.Dynamic.DynamicSyntaxLanguage cannot be saved to XML.");
		}

		/// <summary>
		/// Gets or sets the ISemanticParseData for this document.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ISemanticParseData SemanticParseData {
			get {return this.semanticParseData;}
			// Setting this directly treats the whole document as parsed and has no request to
			// wake.
			set {this.SetSemanticParseData(value, new TextRange(0, this.Length), false, null);}
		}
		
		/// <summary>
		/// Gets or sets whether semantic parsing is enabled for the document.
		/// </summary>
		/// <remarks>
		/// Disabling semantic parsing can improve performance for large documents.
		/// </remarks>
		[Category("Behavior")]
		[Description("Whether semantic parsing is enabled for the document.")]
		[DefaultValue(true)]
		public bool SemanticParsingEnabled {
			get {return this.semanticParsingEnabled;}
			set {
				if (this.semanticParsingEnabled != value) {
					this.semanticParsingEnabled = value;
					if (this.semanticParsingEnabled) {
						// Re-enabling semantic parsing reuses the current tokens and reruns only
						// the semantic pass and outlining.
						this.ReparseCore(false);
					}
					else {
						this.SemanticParseData = null;	// Clear the semantic parse data
					}
				}
			}
		}
		
		/// <summary>
		/// Gets the collection of span indicator layers.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public SpanIndicatorLayerCollection SpanIndicatorLayers {
			get {return this.spanIndicatorLayers;}
		}
		
		/// <summary>
		/// Gets the root object used for synchronization.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot {
			get {return this.syncRoot;}
		}

		/// <summary>
		/// Gets or sets the distance in spaces between tab stops.
		/// </summary>
		[Category("Appearance")]
		[Description("The distance in spaces between tab stops.")]
		[DefaultValue(4)]
		public int TabSize {
			get {return this.tabSize;}
			set {
				// Tab size must be at least 1 because it is used as a space count in export and
				// layout.
				if (value < 1)
					throw new ArgumentOutOfRangeException("The tab size must be at least 1.");
				if (this.tabSize != value) {
					this.tabSize = value;
					this.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidateAll));
				}
			}
		}

		/// <summary>
		/// Gets or sets an arbitrary object for caller use.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object Tag {
			get {return this.tag;}
			set {this.tag = value;}
		}

		/// <summary>
		/// Gets or sets the entire text of the document using LineTerminator.CarriageReturnNewline for line ends.
		/// </summary>
		[Category("Data")]
		[Description("The entire text of the document using LineTerminator.CarriageReturnNewline for line ends.")]
		[DefaultValue("")]
		[Editor("QuaneniaSoftware.SyntaxEditor.Design.DocumentTextEditor, QuaneniaSoftware.SyntaxEditor.WinForms.Design", typeof(UITypeEditor))]
		public string Text {
			get {
				return this.GetText(LineTerminator.CarriageReturnNewline);
			}
			set {
				// Remove any pending semantic parse service request
				SemanticParserService.RemovePendingRequests(SemanticParserServiceRequest.GetParseHashKey(this, this));
				
				// Change the GUID
				this.guid = System.Guid.NewGuid().ToString();

				// Null is stored as empty text.
				if (value == null)
					value = string.Empty;

				// Replace the text
				DocumentModification modification = new DocumentModification(this, DocumentModificationType.Typing, 0, this.GetText(LineTerminator.Newline), value, DocumentModificationFlags.ProgrammaticTextReplacement);
				
				this.BasicModification(modification, false);
			}
		}

		/// <summary>
		/// Gets the character at the specified offset in the document.
		/// </summary>
		[System.Runtime.CompilerServices.IndexerName("Characters")]
		public char this[int index] {
			get {
				// Reading at or past the end returns '\0' instead of throwing, so lookahead code
				// can test for the end.
				if (index >= this.textBufferLength)
					return '\0';
				return this.textBuffer[index];
			}
		}
		
		/// <summary>
		/// Gets the collection of tokens.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public TokenCollection Tokens {
			get {return this.tokens;}
		}

		/// <summary>
		/// Trims trailing whitespace from the entire document.
		/// Returns true if the text was modified.
		/// </summary>
		public bool TrimTrailingWhitespace() {
			string text = this.GetText(LineTerminator.Newline);
			if (!StringUtils.TrimTrailingWhitespace(ref text))
				return false;
			// The whole document is replaced as one modification, so undo restores it in one step.
			this.ReplaceText(DocumentModificationType.TrimTrailingWhitespace, new TextRange(0, this.Length), text);
				
			return true;
		}

		/// <summary>
		/// Trims trailing whitespace from the specified range of the document.
		/// Returns true if the text was modified.
		/// </summary>
		public bool TrimTrailingWhitespace(TextRange textRange) {
			string text = this.GetSubstring(textRange, LineTerminator.Newline);
			if (!StringUtils.TrimTrailingWhitespace(ref text))
				return false;
			this.ReplaceText(DocumentModificationType.TrimTrailingWhitespace, textRange, text);
				
			return true;
		}
		
		/// <summary>
		/// Gets the undo/redo object associated with this document.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public UndoRedo UndoRedo {
			get {return this.undoRedo;}
		}
	}
}
