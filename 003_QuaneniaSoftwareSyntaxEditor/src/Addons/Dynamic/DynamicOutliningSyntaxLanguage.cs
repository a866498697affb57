using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {
	/// <summary>
	/// Implements a <see cref="DynamicSyntaxLanguage" /> that provides flexible syntax outlining.
	/// </summary>
	public abstract class DynamicOutliningSyntaxLanguage : DynamicSyntaxLanguage {

		/// <summary>
		/// Initializes a new instance of the <see cref="DynamicOutliningSyntaxLanguage" /> class.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public DynamicOutliningSyntaxLanguage() : base() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DynamicOutliningSyntaxLanguage" /> class with the specified key.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="secure">Whether this language will be shared with other editors and should be secured from reverse engineering..</param>
		public DynamicOutliningSyntaxLanguage(string key, bool secure) : base(key, secure) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DynamicOutliningSyntaxLanguage" /> class using embedded XML resources from an assembly.
		/// </summary>
		/// <param name="assembly">The <see cref="Assembly" /> containing the specified manifest resource.</param>
		/// <param name="manifestResourceName">The name of the XML document to load.</param>
		/// <param name="encryptionKey">The integer used to decode the XML, or zero to skip decoding.</param>
		/// <remarks>The XML document format is based on the dynamic language schema (TextEditor/Languages/SyntaxLanguage.xsd).</remarks>
		protected DynamicOutliningSyntaxLanguage(Assembly assembly, string manifestResourceName, int encryptionKey) : base(assembly, manifestResourceName, encryptionKey) {
		}

		/// <summary>
		/// Gets whether language transitions are automatically outlined.
		/// </summary>
		/// <value><see langword="true" /> if language transitions are automatically outlined; otherwise, <see langword="false" />.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool AutoOutlineLanguageTransitions {
			get {
				// Defaults to true; derived languages override this to turn off transition
				// outlining.
				return true;
			}
		}

		/// <summary>
		/// Gets the token outlining action to take.
		/// </summary>
		/// <param name="tokenStream">The <see cref="TokenStream" />.</param>
		/// <param name="outliningKey">If the given action is <see cref="OutliningNodeAction.Start" />, this must be set to a string key to identify the <see cref="OutliningNode" />.</param>
		/// <param name="tokenAction">An <see cref="OutliningNodeAction" />.</param>
		/// <example>
		/// Override this method in your derived class to perform the outlining behavior; the action is queried from this method for each token:
		/// <code language="cs">// This example outlines the "start" and "end" keyword pair
		/// public override void GetTokenOutliningAction(TokenStream tokenStream, ref string outliningKey, ref OutliningNodeAction tokenAction) {
		///    IToken token = tokenStream.Token;
		///    if ((token != null) &amp;&amp; (token.PrimaryTokenID == (int)VBScriptTokenID.Keyword)) {
		///       string textAtToken = tokenStream.Document.GetText(token.TextRange);
		///       if (String.Compare(textAtToken, "start", true) == 0)
		///          tokenAction = OutliningNodeAction.Start;
		///       else if (String.Compare(textAtToken, "end", true) == 0)
		///          tokenAction = OutliningNodeAction.End;
		///    }
		/// }
		/// </code>
		/// </example>
		/// <remarks>
		/// If you override this method, be sure to import the <b>QuaneniaSoftware.SyntaxEditor.Addons.Dynamic</b> namespace.  In VB.NET, you can include this at the top of your class file using <b>Imports
		/// QuaneniaSoftware.SyntaxEditor.Addons.Dynamic</b>.
		/// </remarks>
		public abstract void GetTokenOutliningAction(TokenStream tokenStream, ref string outliningKey, ref OutliningNodeAction tokenAction);

		/// <summary>
		/// Performs automatic outlining on the given document, parsing only that document text necessary to encompass a given <see cref="TextRange" />.
		/// </summary>
		/// <param name="document">The <see cref="Document" /> upon which to perform automatic outlining.</param>
		/// <param name="parseTextRange">The original <see cref="TextRange" /> that must be parsed during automatic outlining.  The actual text range parsed may be bigger than this range.</param>
		/// <returns>The actual <see cref="TextRange" /> parsed by the incremental parsing algorithm.</returns>
		/// <remarks>The actual text range parsed by most language custom highlighters will be greater than the requested text range.</remarks>
		public override TextRange PerformAutomaticOutlining(Document document, TextRange parseTextRange) {
			// Transitions are outlined only when the document language has child languages and the
			// property allows it.
			bool autoOutlineLanguageTransitions = (document.Language.ChildLanguages.Count > 0) && (this.AutoOutlineLanguageTransitions);
			Outlining outlining = document.Outlining;
			OutliningNode parentNode, tempOutliningNode;
			ArrayList prevOutliningNodeIndices = new ArrayList();
			OutliningParseFlags outliningParseFlags = OutliningParseFlags.None;
			OutliningNodeAction outliningAction = OutliningNodeAction.NoChange;
			OutliningNodeAction innerOutliningAction = OutliningNodeAction.NoChange;
			bool outlineIsTransition;
			string outliningKey = null;
			
			// The parse starts up to 10 characters before the requested range, clamped at 0.
			// FirstOffset 4 gives 0; FirstOffset 50 gives 40.
			int firstOffset = Math.Max(0, parseTextRange.FirstOffset - 10);
			// The parse ends one past LastOffset, clamped to the length. LastOffset 99 in a
			// 100-character document gives 100.
			int lastOffset = Math.Min(document.Length, parseTextRange.LastOffset + 1);
			// The loop bound can grow beyond lastOffset when nodes ending further on must be
			// checked again.
			int lastCheckForEndOffset = lastOffset;

			// MaxValue means no depth has been recorded yet; any real depth replaces it through
			// Math.Min.
			int minimumNestingDepthForNoChange = Int32.MaxValue;
			OutliningNode lastNoChangeOutliningNode = null;
			// The reported range is fixed from the starting bounds, even though lastOffset grows
			// later.
			int outlinedFirstOffset = firstOffset;
			int outlinedLastOffset = lastOffset;

			// Figure out where to start the parse
			outlining.InitializeIncrementalParsing(firstOffset, out parentNode, out prevOutliningNodeIndices);

			TokenCollection tokens = document.Tokens;
			int tokenIndex = tokens.IndexOf(firstOffset);
			IToken token = tokens[tokenIndex];
			TokenStream tokenStream = document.GetTokenStream(tokenIndex);

			// While the parse has not reached the last offset to parse and we have not reached the last token in the document
			while ((token.StartOffset < lastCheckForEndOffset) && (tokenIndex < tokens.Count)) {
				// After the post-increment, tokenIndex points past the current token, hence the "-
				// 1" when positioning the stream.
				token = tokens[tokenIndex++];

				// End is tested before start, so a token flagged with both is treated as a
				// language end.
				if ((autoOutlineLanguageTransitions) && (token.HasFlag(LexicalParseFlags.LanguageEnd))) {
					// Start and end share the key "<language key> Language", for example "CSS
					// Language", so the pair matches up.
					outliningKey = token.Language.Key + " Language";
					outliningAction = OutliningNodeAction.End;
					outlineIsTransition = true;
				}
				else if ((autoOutlineLanguageTransitions) && (token.HasFlag(LexicalParseFlags.LanguageStart))) {
					outliningKey = token.Language.Key + " Language";
					outliningAction = OutliningNodeAction.Start;
					outlineIsTransition = true;
				}
				else {
					// The key and action are reset per token so the override never sees values
					// left from the previous token.
					outliningKey = null;
					outliningAction = OutliningNodeAction.NoChange;
					outlineIsTransition = false;
				}

				tokenStream.Position = tokenIndex - 1;
				// The override may replace both the key and the action, including the transition
				// defaults set above.
				this.GetTokenOutliningAction(tokenStream, ref outliningKey, ref outliningAction);

				// For each token offset
				for(int offset = token.StartOffset; offset < token.EndOffset; offset++) {
					// The flags are cleared before each offset is parsed.
					outliningParseFlags = OutliningParseFlags.None;
					outlining.PerformIncrementalParsing(offset, ref parentNode, ref prevOutliningNodeIndices, ref outliningParseFlags);

					switch (outliningAction) {
						case OutliningNodeAction.End:
							// An end acts on the token's last character and a start on its first.
							// For "end" at 10–13, the close happens at offset 12 and ends at 13.
							if (offset == token.EndOffset - 1) innerOutliningAction = OutliningNodeAction.End;
							else innerOutliningAction = OutliningNodeAction.NoChange;
							break;
						case OutliningNodeAction.Start:
							if (offset == token.StartOffset) innerOutliningAction = OutliningNodeAction.Start;
							else innerOutliningAction = OutliningNodeAction.NoChange;
							break;
						default:
							innerOutliningAction = OutliningNodeAction.NoChange;
							break;
					}

					switch (innerOutliningAction) {
						case OutliningNodeAction.Start:
							bool createNew = true;

							// A node already starting here is kept if its key matches; otherwise
							// it is removed and a new one is added.
							if ((!parentNode.IsRoot) && (parentNode.StartOffset == offset)) {
								if ((parentNode.ParseData == null) || (parentNode.ParseData.Key != outliningKey)) {
									// The removed node's old end widens the range to re-examine
									// the text it covered.
									lastOffset = Math.Max(lastOffset, parentNode.EndOffset - 1);
									lastCheckForEndOffset = Math.Max(lastCheckForEndOffset, lastOffset);
									parentNode = outlining.Remove(parentNode, true);

									// Reset the "minimum nesting depth for no change" check
									if ((lastCheckForEndOffset > lastOffset) && (parentNode.NestingDepth < minimumNestingDepthForNoChange)) {
										lastNoChangeOutliningNode = null;
										lastCheckForEndOffset = lastOffset;
										minimumNestingDepthForNoChange = Int32.MaxValue;
									}
								}
								else createNew = false;
							}
							else if (parentNode.EndOffset - 1 == offset) {
								// Ancestors whose last character is this offset are reopened,
								// recorded, and extend the check range to their end.
								for (tempOutliningNode = parentNode; ; ) {
									if (tempOutliningNode.IsRoot) break;
									if (tempOutliningNode.EndOffset - 1 != offset ) break;

									if (!tempOutliningNode.IsOpen) outlining.Open(tempOutliningNode);

									lastNoChangeOutliningNode = tempOutliningNode;

									lastCheckForEndOffset = Math.Max(lastCheckForEndOffset, tempOutliningNode.EndOffset - 1);
									minimumNestingDepthForNoChange = Math.Min(minimumNestingDepthForNoChange, tempOutliningNode.NestingDepth);

									tempOutliningNode = tempOutliningNode.ParentNode;
								}
							}

							// The existing matching node is reused, so the parse moves on to the
							// next offset.
							if (!createNew) continue;

							// Add transition
							parentNode = outlining.Add(new OutliningNodeParseData(outliningKey, outlineIsTransition), offset);
							// A new node passes -1; the end case passes the closed node's index
							// instead.
							outlining.BuildIncrementalParsingOutliningIndices(parentNode, ref prevOutliningNodeIndices, -1);

							// A newly added node is recorded as the last unchanged node and bounds
							// the minimum depth.
							lastNoChangeOutliningNode = parentNode;
							lastCheckForEndOffset = Math.Max(lastCheckForEndOffset, parentNode.EndOffset - 1);
							minimumNestingDepthForNoChange = Math.Min(minimumNestingDepthForNoChange, parentNode.NestingDepth);
							break;
						case OutliningNodeAction.End: {
								// A node starting on an end character no longer has a start token,
								// so it is removed first.
								if ((!parentNode.IsRoot) && (parentNode.StartOffset == offset)) {
									lastOffset = Math.Max(lastOffset, parentNode.EndOffset - 1);
									lastCheckForEndOffset = Math.Max(lastCheckForEndOffset, lastOffset);
									parentNode = outlining.Remove(parentNode, true);
									// The list must hold at least two entries here. After the pop,
									// the parent's child index is decremented for the removed
									// child.
									prevOutliningNodeIndices.RemoveAt(0);
									prevOutliningNodeIndices[0] = (int)prevOutliningNodeIndices[0] - 1;

									// Reset the "minimum nesting depth for no change" check
									if ((lastCheckForEndOffset > lastOffset) && (parentNode.NestingDepth < minimumNestingDepthForNoChange)) {
										lastNoChangeOutliningNode = null;
										lastCheckForEndOffset = lastOffset;
										minimumNestingDepthForNoChange = Int32.MaxValue;
									}
								}

								# region Find ParseData node

								// The search walks up to the nearest node with this key; for a
								// transition it keeps climbing to the nearest language-transition
								// node.
								tempOutliningNode = parentNode;
				
								while (!tempOutliningNode.IsRoot) {
									if (tempOutliningNode.ParseData.Key == outliningKey) {
										if (outlineIsTransition) {
											while (!tempOutliningNode.IsRoot) {
												if (tempOutliningNode.ParseData.IsLanguageTransition) break;

												tempOutliningNode = tempOutliningNode.ParentNode;
											}
										}

										break;
									}
									
									tempOutliningNode = tempOutliningNode.ParentNode;
								}

								// With no match below the root, the end is ignored for this
								// offset.
								if ((tempOutliningNode == null) || (tempOutliningNode.IsRoot)) continue;

								# endregion
								
								// Closing a node other than the last unchanged one widens
								// lastOffset to its old end, so text past the new close is parsed
								// again.
								if (tempOutliningNode != lastNoChangeOutliningNode) lastOffset = Math.Max(lastOffset, tempOutliningNode.EndOffset - 1);

								lastCheckForEndOffset = Math.Max(lastCheckForEndOffset, lastOffset);
								
								// The end is exclusive, just after the end character.
								outlining.Close(tempOutliningNode, offset + 1);
								parentNode = tempOutliningNode.ParentNode;

								// Do mid-line checks if this "end" is at the end of the line
								for (OutliningNode endOutliningNode = parentNode; ; ) {
									if (endOutliningNode.IsRoot) break;
									if (endOutliningNode.EndOffset - 1 != offset) break;

									if (!endOutliningNode.IsOpen) outlining.Open(endOutliningNode);

									lastNoChangeOutliningNode = endOutliningNode;

									lastCheckForEndOffset = Math.Max(lastCheckForEndOffset, endOutliningNode.EndOffset - 1);
									minimumNestingDepthForNoChange = Math.Min(minimumNestingDepthForNoChange, endOutliningNode.NestingDepth);

									endOutliningNode = endOutliningNode.ParentNode;
								}

								// Reset the "minimum nesting depth for no change" check
								if ((lastCheckForEndOffset > lastOffset) && (parentNode.NestingDepth < minimumNestingDepthForNoChange)) {
									lastNoChangeOutliningNode = null;
									lastCheckForEndOffset = lastOffset;
									minimumNestingDepthForNoChange = Int32.MaxValue;
								}

								// The indices are rebuilt from the new parent, starting after the
								// closed node.
								outlining.BuildIncrementalParsingOutliningIndices(parentNode, ref prevOutliningNodeIndices, tempOutliningNode.Index);
							}
							break;
						case OutliningNodeAction.NoChange:
							// No start or end applies here, so a node that still starts at this
							// offset is stale and removed.
							if ((!parentNode.IsRoot) && (parentNode.StartOffset == offset)) {
								lastOffset = Math.Max(lastOffset, parentNode.EndOffset - 1);
								lastCheckForEndOffset = Math.Max(lastCheckForEndOffset, lastOffset);
								parentNode = outlining.Remove(parentNode, true);
								prevOutliningNodeIndices.RemoveAt(0);
								prevOutliningNodeIndices[0] = (int)prevOutliningNodeIndices[0] - 1;

								// Reset the "minimum nesting depth for no change" check
								if ((lastCheckForEndOffset > lastOffset) && (parentNode.NestingDepth < minimumNestingDepthForNoChange)) {
									lastNoChangeOutliningNode = null;
									lastCheckForEndOffset = lastOffset;
									minimumNestingDepthForNoChange = Int32.MaxValue;
								}
							}
							else if (parentNode.EndOffset - 1 == offset) {
								// Nodes ending at this offset are reopened, since nothing closes
								// them here any more.
								for (tempOutliningNode = parentNode; ; ) {
									if (tempOutliningNode.IsRoot) break;
									if (tempOutliningNode.EndOffset - 1 != offset) break;

									if (!tempOutliningNode.IsOpen) outlining.Open(tempOutliningNode);

									lastNoChangeOutliningNode = tempOutliningNode;

									lastCheckForEndOffset = Math.Max(lastCheckForEndOffset, tempOutliningNode.EndOffset - 1);
									minimumNestingDepthForNoChange = Math.Min(minimumNestingDepthForNoChange, tempOutliningNode.NestingDepth);

									tempOutliningNode = tempOutliningNode.ParentNode;
								}
							}
							break;
					} // End of inner switch
				} // End of for offset
			} // End of while
			
			// The result covers at least the initial range and extends to the end of the last
			// token examined.
			return new TextRange(outlinedFirstOffset, Math.Max(token.EndOffset, outlinedLastOffset));
		}
	}
}
