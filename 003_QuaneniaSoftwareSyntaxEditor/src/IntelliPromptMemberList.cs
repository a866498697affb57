namespace QuaneniaSoftware.SyntaxEditor {

	using System;
	using System.Collections.Specialized;
	using System.Collections;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

	using QuaneniaSoftware.Win32;
	using QuaneniaSoftware.ComponentModel;
	using QuaneniaSoftware.Drawing;
	
	// Ignore the horizontal name shadowing warning
	#pragma warning disable 108

	/// <summary>
	/// Represents a list of members used by the member list IntelliPrompt feature.
	/// </summary>
	[TypeConverter(typeof(ExpandableNullableObjectConverter))]
	public class IntelliPromptMemberList : DisposableObject, ICollection, IMouseHookCallback, ISyntaxEditorEditModeHandler {

		private bool							hideOnParentFormDeactivate = true;
		private IntelliPrompt					intelliPrompt;
		private IntelliPromptMemberListPopup	popup;
		private MouseHook						mouseHook;
		private CharClass						allowedCharacters;
		private bool							completeOnSingleClickEnabled;
		private object							context;
		private EditorView						currentView;
		private string							filterLastContextText;
		private int								length;
		private bool							matchBasedOnItemPreText = true;
		private int								maximumMembers = 13;
		private int								offset;
		private object							tag;
		
		internal IntelliPromptMemberList(IntelliPrompt intelliPrompt) {
			// Initialize
			this.intelliPrompt = intelliPrompt;
			ResetAllowedCharacters();
		}

        bool ISyntaxEditorEditModeHandler.OnEditorViewMouseHover(EditorViewMouseEventArgs e) {
            return false;
        }

        void ISyntaxEditorEditModeHandler.OnKeyTyping(KeyTypingEventArgs e) {
			if (Visible) {
				Keys key = e.KeyData;
				switch (key) {
					case Keys.Escape:
						Abort();
						e.Cancel = true;
						break;
					case Keys.Enter:
						// With a virtual selection Enter only closes the list. e.Cancel stays
						// false, so the editor still gets the Enter.
						if (popup.ListBox.IsSelectionVirtual) 
							Abort();
						else {
							Complete();
							e.Cancel = true;
						}
						break;
					case Keys.Tab:
						// Tab completes only if nothing earlier already cancelled the key.
						if (!e.Cancel) {
							Complete();
							e.Cancel = true;
						}
						break;
					case Keys.Up:
						if (popup.ListBox.IsSelectionVirtual) {
							// Reassigning the same index turns a virtual selection into a real one
							// without moving it. The repaint and tip restart reflect that change.
							popup.ListBox.SelectedIndex = popup.ListBox.SelectedIndex;
							popup.ListBox.Invalidate();
							popup.RestartDescriptionTipTimer();
						} else if (popup.ListBox.SelectedIndex > 0)
							popup.ListBox.SelectedIndex = popup.ListBox.SelectedIndex - 1;
						e.Cancel = true;
						break;
					case Keys.Down:
						if (popup.ListBox.IsSelectionVirtual) {
							popup.ListBox.SelectedIndex = popup.ListBox.SelectedIndex;
							popup.ListBox.Invalidate();
							popup.RestartDescriptionTipTimer();
						} else if (popup.ListBox.SelectedIndex < popup.ListBox.Items.Count - 1)
							popup.ListBox.SelectedIndex = popup.ListBox.SelectedIndex + 1;
						e.Cancel = true;
						break;
					case Keys.PageUp:
						// PageUp moves by one visible page of maximumMembers rows and clamps at
						// the top. With 13 rows, index 20 goes to 7 and index 5 goes to 0.
						if (popup.ListBox.SelectedIndex >= this.maximumMembers)
							popup.ListBox.SelectedIndex = popup.ListBox.SelectedIndex - this.maximumMembers;
						else if (popup.ListBox.SelectedIndex > 0)
							popup.ListBox.SelectedIndex = 0;
						e.Cancel = true;
						break;
					case Keys.PageDown:
						// PageDown moves a page and clamps at the last item. With 30 items and 13
						// rows, index 10 goes to 23 while index 20 goes to 29.
						if (popup.ListBox.SelectedIndex < popup.ListBox.Items.Count - this.maximumMembers - 1)
							popup.ListBox.SelectedIndex = popup.ListBox.SelectedIndex + this.maximumMembers;
						else if (popup.ListBox.SelectedIndex < popup.ListBox.Items.Count - 1)
							popup.ListBox.SelectedIndex = popup.ListBox.Items.Count - 1;
						e.Cancel = true;
						break;
					case Keys.ShiftKey:
						// Do nothing
						break;
				}
				
				// A char that is neither a letter, a digit nor in AllowedCharacters ends the word.
				// A real selection is completed with that key. A virtual one just closes the list
				// and lets the key through.
				if (e.KeyChar != 0 && !Char.IsLetterOrDigit(e.KeyChar) && !allowedCharacters.Contains(e.KeyChar)) {
					if (!popup.ListBox.IsSelectionVirtual) {
						// Try to auto-complete
						KeyPressEventArgs keyEventArgs = new KeyPressEventArgs(e.KeyChar);
						Complete(keyEventArgs);
						
						// When completion marks the key handled, typing is cancelled so the char
						// isn't inserted a second time.
						if (keyEventArgs.Handled) {
							e.Cancel = true;
							return;
						}
					} else
						Abort();
				}
			}
		}

        void IMouseHookCallback.OnMouseHookEvent(MouseHookEventArgs e) {
			if (((e.Message == (int)MouseHookMessages.WM_LBUTTONDOWN) || 
				(e.Message == (int)MouseHookMessages.WM_RBUTTONDOWN) ||
				(e.Message == (int)MouseHookMessages.WM_MBUTTONDOWN) ||
				(e.Message == (int)MouseHookMessages.WM_NCLBUTTONDOWN) ||
				(e.Message == (int)MouseHookMessages.WM_NCRBUTTONDOWN) ||
				(e.Message == (int)MouseHookMessages.WM_NCMBUTTONDOWN)) &&
				(Visible)) {
					// Clicks inside the editor are ignored here because OnMouseDown already
					// handles them. Only a click outside the editor, the popup and its description
					// tip closes the list.
					if (!intelliPrompt.SyntaxEditor.RectangleToScreen(intelliPrompt.SyntaxEditor.ClientRectangle).Contains(e.Position)) {
						if (popup != null) {
							if (!popup.Bounds.Contains(e.Position) && !popup.DescriptionTipContainsLocation(e.Position)) {
								Abort();
								return;
							}
						}
					}
			}
		}

        void ISyntaxEditorEditModeHandler.OnLostFocus(EventArgs e) {
			// Focus moving into the popup or its tip keeps the list open. It closes only when
			// focus leaves the editor too.
			if (popup == null || !popup.ContainsFocus && !popup.DescriptionTipContainsFocus) {
				if (!intelliPrompt.SyntaxEditor.ContainsFocus)
					Abort();
			}
		}
		
		/// <summary>
		/// Occurs when the popup is hiding.
		/// </summary>
        private void popup_Hiding(object sender, System.EventArgs e) {
			// Hiding undoes what Show set up: the mouse hook is released and this handler is
			// unregistered. Show creates both again on the next display.
			if (this.mouseHook != null) {
				this.mouseHook.Dispose();
				this.mouseHook = null;
			}
		
			intelliPrompt.SyntaxEditor.EditModeHandlerRemove(this);						
		}

        bool ISyntaxEditorEditModeHandler.OnMouseDown(MouseEventArgs e) {
			
			if (Visible) 
				Abort();
			
			return false;
		}

		bool ISyntaxEditorEditModeHandler.OnMouseWheel(MouseEventArgs e) {
			
			if (popup != null) {
				if (e.Delta > 0)
					popup.ListBox.ScrollUp();
				else
					popup.ListBox.ScrollDown();
			}
			
			// Returns true in every case, including when no popup exists yet.
			return true;
		}

        void ISyntaxEditorEditModeHandler.OnSelectedViewChanged(EventArgs e) {
			if (Visible) 
				Abort();
		}

        void ISyntaxEditorEditModeHandler.OnSelectionChanged(SelectionEventArgs e) {

			// The selection must stay inside offset..offset+length. Moving the caret outside the
			// word being completed closes the list. Moving it inside only refilters.
			if (currentView.Selection.FirstOffset < offset || currentView.Selection.LastOffset > offset + length) 	
				Abort();
			else {
				if (!Visible)
					return;
					
				string contextText = string.Empty;
				// Guards GetSubstring when the tracked range runs past the document end. Leading
				// whitespace and line breaks are trimmed so they don't block a prefix match.
				if (offset + length <= intelliPrompt.SyntaxEditor.Document.Length)
					contextText = intelliPrompt.SyntaxEditor.Document.GetSubstring(offset, length).TrimStart(' ', '\t', '\r', '\n');
					
				if (popup != null)
					popup.ListBox.SelectByText(matchBasedOnItemPreText, maximumMembers, contextText);
			}
		}

        void ISyntaxEditorEditModeHandler.OnTextChanging(DocumentModificationEventArgs e) {
			// Edits that start before the range, or that delete past its end, close the list. Any
			// other edit moves the end by LengthDelta. For example, with offset 10 and length 3,
			// typing one char at 13 gives StartOffset 13 with nothing deleted, so length becomes 4
			// and the new char joins the filter text.
			if (e.Modification.StartOffset < offset || e.Modification.StartOffset + e.Modification.DeletedText.Length > offset + length)
				Abort();
			else
				length += e.Modification.LengthDelta;
		}
		
		internal IntelliPrompt IntelliPrompt {
			get {
				return intelliPrompt;
			}
		}
			
		/// <summary>
		/// Performs an auto-complete of the selected item.
		/// </summary>
		internal void PerformAutoComplete(KeyPressEventArgs e = null) {
			
			IntelliPromptMemberListItem item = this.SelectedItem;
			if (item == null)
				return;
			
			// Get (or calculate) the AutoCompletePreText length
			string autoCompleteText = string.Empty;
			// Carriage returns are stripped before the pre-text length is measured, so the caret
			// offset below matches the text actually inserted. For example, pre "Foo(" and post
			// ")" at offset 10 put the caret at 14, between them.
			if (item.AutoCompletePreText != null) 
				autoCompleteText += item.AutoCompletePreText.Replace("\r", string.Empty);
			int preTextLength = autoCompleteText.Length;
			if (item.AutoCompletePostText != null) 
				autoCompleteText += item.AutoCompletePostText.Replace("\r", string.Empty);
				
			// Insert the buffered text if necessary
			if (e != null && length > 0 && " .,:()!@#$%^&*-_=+[]{}|;'\"<>/?`~".IndexOf(e.KeyChar) > -1 &&
				(intelliPrompt.SyntaxEditor.Caret.Offset == offset + length)) {

				new KeyTypedEventArgs(Keys.None, e.KeyChar, false, new QuaneniaSoftware.SyntaxEditor.Commands.TypingCommand(e.KeyChar, false));
				int typedLength = length;
				intelliPrompt.SyntaxEditor.Document.InsertText(DocumentModificationType.Typing, intelliPrompt.SyntaxEditor.Caret.Offset, e.KeyChar.ToString(), DocumentModificationOptions.RetainSelection);
				length = typedLength;
				
				// Starts an AutoComplete undo group so the replace below is grouped with the typed
				// char. UndoRedoGroupPending marks the group as open.
				intelliPrompt.SyntaxEditor.Document.UndoRedo.StartGroup(DocumentModificationType.AutoComplete, new TextRange(this.IntelliPrompt.SyntaxEditor.Caret.Offset + 1, this.IntelliPrompt.SyntaxEditor.Caret.Offset + 1));
				intelliPrompt.SyntaxEditor.UndoRedoGroupPending = true;
			}
			
			// Insert the auto-complete text
			intelliPrompt.SyntaxEditor.Document.ReplaceText(DocumentModificationType.AutoComplete, offset, length, autoCompleteText, DocumentModificationOptions.None, new WeakReference(intelliPrompt.SyntaxEditor.SelectedView));

			// If there is a post text, move the caret
			if (item.AutoCompletePostText != null)
				currentView.Selection.StartOffset = offset + preTextLength;
		}

        void ISyntaxEditorEditModeHandler.ParentFormDeactivate() {
			if (Visible)
				Abort();
		}

        bool ISyntaxEditorEditModeHandler.RequiresParentFormDeactivateNotification {
			get {
				return hideOnParentFormDeactivate;
			}
		}
		
		/// <summary>
		/// Ensures the popup menu has been created.
		/// </summary>
		private void EnsurePopupCreated() {
			if (popup == null) {
				// The popup is created lazily and only once. The Hiding handler is attached here a
				// single time and detached in Dispose.
				popup = new IntelliPromptMemberListPopup(intelliPrompt, new SyntaxEditorIntelliPromptMemberListPopupTarget(this), 2);
				popup.SetDropShadowEnabled(intelliPrompt.DropShadowEnabled);
				popup.Hiding += new EventHandler(popup_Hiding);
			}
		}
		
		/// <summary>
		/// Sets whether the drop shadow effect is enabled on the popup.
		/// </summary>
		/// <param name="value">Whether the drop shadow effect is enabled on the popup.</param>
		internal void SetDropShadowEnabled(bool value) {
			if (popup != null) 
				popup.SetDropShadowEnabled(value);
		}

		/// <summary>
		/// Gets or sets whether the member list will be completed when the end user single-clicks an item in the list.
		/// </summary>
		[Category("Behavior"), Description("Whether the member list will be completed when the end user single-clicks an item in the list."), DefaultValue(false)]
		public bool CompleteOnSingleClickEnabled {
			get {
				return completeOnSingleClickEnabled;
			}
			set {
				completeOnSingleClickEnabled = value;
			}
		}
		
		/// <summary>
		/// Gets a list of member list items retrieved through reflection.
		/// </summary>
		/// <param name="assemblies">An array of assemblies for which members will be retrieved.</param>
		/// <param name="flags">An array of IntelliPromptNamespaceAndTypeFlags values for which members will be retrieved.</param>
		/// <param name="namespaceNames">A StringCollection indicating the namespaces to retrieve members from.</param>
		/// <param name="mustInheritFrom">A Type that any retrieved classes must inherit from.  Specify null to bypass this and get all classes.</param>
		/// <param name="ignoreCase">Whether case is ignored when matching namespace names.  Specify true if ignoring case; otherwise false.</param>
		public static IntelliPromptMemberListItem[] GetItemReflectionForAssemblyNamespacesAndTypes(System.Reflection.Assembly[] assemblies, IntelliPromptNamespaceAndTypeFlags[] flags, StringCollection namespaceNames, Type mustInheritFrom, bool ignoreCase) {

			// Initialize			
			StringCollection strSubNamespaces			= new StringCollection();
			StringCollection strSubNamespacesFull		= new StringCollection();
			StringCollection strNamespaces				= new StringCollection();
			ArrayList memberListItems					= new ArrayList();

			// Validate
			if (assemblies.Length != flags.Length)
				throw new System.ApplicationException("The number of assembly and flag array parameters must be the same length.");
			
			// Create empty array as needed
			if (namespaceNames == null)
				namespaceNames = new StringCollection();

			// Add empty string if no namespaces specified since we need some value
			if (namespaceNames.Count == 0)
				namespaceNames.Add(string.Empty);

			// Iterate each assembly along with flag
			for (int y = 0; y < assemblies.Length; y ++) {
				System.Reflection.Assembly assembly	= assemblies[y];
				IntelliPromptNamespaceAndTypeFlags flagsCurrent	= flags[y];
				bool cleanAttributeNames				= ((flagsCurrent & IntelliPromptNamespaceAndTypeFlags.CleanAttributeNames) == IntelliPromptNamespaceAndTypeFlags.CleanAttributeNames);
				
				// Iterate types
				Type[] types = assembly.GetTypes();
				for (int x = 0; x < types.Length; x ++) {
					Type type = types[x];

					// Types without a namespace never produce an item in either branch.
					if ((type.Namespace != null) && (type.Namespace.Length > 0)) {

						///////////////////////////////////////////////////////////
						// Namespaces
						///////////////////////////////////////////////////////////
						if ((flagsCurrent & IntelliPromptNamespaceAndTypeFlags.Namespaces) == IntelliPromptNamespaceAndTypeFlags.Namespaces) {
							// A namespace is listed only if at least one type in it passes the
							// Public/NonPublic flags.
							if (type.IsNotPublic) {
								if ((flagsCurrent & IntelliPromptNamespaceAndTypeFlags.NonPublic) == IntelliPromptNamespaceAndTypeFlags.NonPublic) {
									if (!strNamespaces.Contains(type.Namespace)) 
										strNamespaces.Add(type.Namespace);
								}
							} else if (type.IsPublic && ((flagsCurrent & IntelliPromptNamespaceAndTypeFlags.Public) == IntelliPromptNamespaceAndTypeFlags.Public) && (!strNamespaces.Contains(type.Namespace))) 
								strNamespaces.Add(type.Namespace);
						}

						///////////////////////////////////////////////////////////
						// Types
						///////////////////////////////////////////////////////////
						if ((flagsCurrent & IntelliPromptNamespaceAndTypeFlags.Types) == IntelliPromptNamespaceAndTypeFlags.Types) {
							if ((mustInheritFrom == null) || (type.IsSubclassOf(mustInheritFrom))) {
								foreach (string nameSpace in namespaceNames) {
									// A type is added under the first requested namespace that
									// equals its own. The break after adding prevents duplicates.
									if (string.Compare(type.Namespace, nameSpace, ignoreCase) == 0) {

										int imageIndex	= -1;
										bool isVisible	= type.IsVisible;
										
										// Get the image
										if (type.IsEnum) {
											if (type.IsNotPublic) {
												if ((flagsCurrent & IntelliPromptNamespaceAndTypeFlags.NonPublic) == IntelliPromptNamespaceAndTypeFlags.NonPublic) 
													imageIndex = (int)IntelliPromptImageIndex.EnumerationInternal;
											}
											else if (type.IsPublic && ((flagsCurrent & IntelliPromptNamespaceAndTypeFlags.Public) == IntelliPromptNamespaceAndTypeFlags.Public) && isVisible) 
												imageIndex = (int)IntelliPromptImageIndex.EnumerationPublic;
										} else if (type.IsInterface) {
											if (type.IsNotPublic) {
												if ((flagsCurrent & IntelliPromptNamespaceAndTypeFlags.NonPublic) == IntelliPromptNamespaceAndTypeFlags.NonPublic) 
													imageIndex = (int)IntelliPromptImageIndex.InterfaceInternal;
											} else if (type.IsPublic && ((flagsCurrent & IntelliPromptNamespaceAndTypeFlags.Public) == IntelliPromptNamespaceAndTypeFlags.Public) && isVisible) 
												imageIndex = (int)IntelliPromptImageIndex.InterfacePublic;
										} else if (type.IsValueType) { 
											if (type.IsNotPublic) {
												if ((flagsCurrent & IntelliPromptNamespaceAndTypeFlags.NonPublic) == IntelliPromptNamespaceAndTypeFlags.NonPublic)
													imageIndex = (int)IntelliPromptImageIndex.StructureInternal;
											} else if (type.IsPublic && ((flagsCurrent & IntelliPromptNamespaceAndTypeFlags.Public) == IntelliPromptNamespaceAndTypeFlags.Public) && isVisible) 
												imageIndex = (int)IntelliPromptImageIndex.StructurePublic;
										} else if (type.IsSubclassOf(typeof(Delegate))) {
											if (type.IsNotPublic) {
												if ((flagsCurrent & IntelliPromptNamespaceAndTypeFlags.NonPublic) == IntelliPromptNamespaceAndTypeFlags.NonPublic) 
													imageIndex = (int)IntelliPromptImageIndex.DelegateInternal;
											} else if (type.IsPublic && ((flagsCurrent & IntelliPromptNamespaceAndTypeFlags.Public) == IntelliPromptNamespaceAndTypeFlags.Public) && isVisible) 
												imageIndex = (int)IntelliPromptImageIndex.DelegatePublic;
										} else {
											if (type.IsNotPublic) {
												if ((flagsCurrent & IntelliPromptNamespaceAndTypeFlags.NonPublic) == IntelliPromptNamespaceAndTypeFlags.NonPublic) 
													imageIndex = (int)IntelliPromptImageIndex.ClassInternal;
											} else if (type.IsPublic && ((flagsCurrent & IntelliPromptNamespaceAndTypeFlags.Public) == IntelliPromptNamespaceAndTypeFlags.Public) && isVisible) 
												imageIndex = (int)IntelliPromptImageIndex.ClassPublic;
										}
							
										// Check if found
										if (imageIndex == -1)
											break;
							
										// Attribute types drop the "Attribute" suffix, so
										// "ObsoleteAttribute" becomes "Obsolete". The length test
										// keeps a type named exactly "Attribute" unchanged.
										if (cleanAttributeNames && type.IsSubclassOf(typeof(System.Attribute)) && (type.Name.Length > 9) && (type.Name.EndsWith("Attribute"))) 
											memberListItems.Add(new IntelliPromptMemberListItem(type.Name.Substring(0, type.Name.Length - 9), imageIndex, type));
										else 
											memberListItems.Add(new IntelliPromptMemberListItem(type.Name, imageIndex, type));
									
										// Don't need to check other namespaces
										break;
									}
								}
							}
						}
					}
				}	
			}

			// Iterate through the acquired full sub-namespaces (i.e. System.Windows.Forms.Design.Behavior) and get just the top descendant portion (i.e. Behavior)
			foreach (string strFullSubNamespace in strNamespaces) {
				string strSubNamespace = strFullSubNamespace;
				foreach (string nameSpace in namespaceNames) {
					// Make sure it can be found in the subnamespace string
					if ((nameSpace.Length == 0) || ((nameSpace.Length < strSubNamespace.Length) && (string.Compare(strSubNamespace.Substring(0, nameSpace.Length + 1), nameSpace + ".", ignoreCase) == 0))) {
						
						// Remove the leading parent namespace since we only care about the child sub-namespace
						if (nameSpace.Length > 0) 
							strSubNamespace = strSubNamespace.Substring(nameSpace.Length + 1);
						
						// Get just the subnamespace if it has descendants
						int periodIndex = strSubNamespace.IndexOf('.');
						if (periodIndex != -1)
							strSubNamespace = strSubNamespace.Substring(0, periodIndex);		

						// Verify the namespace does not already exist
						if (strSubNamespaces.Contains(strSubNamespace))
							break;

						// Add to list of children        
						strSubNamespaces.Add(strSubNamespace);
						if (nameSpace.Length > 0) 
							strSubNamespacesFull.Add(nameSpace + "." + strSubNamespace); 
						else
							strSubNamespacesFull.Add(strSubNamespace);
						break;
					}
				}
            }        
            
			// Add the sub-namespaces to a member list item
			for (int x = 0; x < strSubNamespaces.Count; x ++)
				memberListItems.Add(new IntelliPromptMemberListItem(strSubNamespaces[x], (int)IntelliPromptImageIndex.Namespace, strSubNamespacesFull[x]));

			// An empty result gives a zero-length array, never null.
			IntelliPromptMemberListItem[] itemsTemp = new IntelliPromptMemberListItem[memberListItems.Count];
			if (memberListItems.Count > 0)
				memberListItems.CopyTo(0, itemsTemp, 0, memberListItems.Count);

			return itemsTemp;
		}
		
		/// <summary>
		/// Gets a list of member list items retrieved through reflection.
		/// </summary>
		/// <param name="type">The Type for which members will be retrieved.</param>
		/// <param name="flags">A logically combined bitmask of IntelliPromptMemberFlags values for which members will be retrieved.</param>
		public static IntelliPromptMemberListItem[] GetItemReflectionForTypeMembers(Type type, IntelliPromptTypeMemberFlags flags) {

			// Initialize
			StringCollection	strNames		= new StringCollection();
			ArrayList			memberListItems = new ArrayList();
			
			// Determine if the side type is an enumeration
			bool isEnum = type.IsEnum;

			// Get the members using reflection			
			System.Reflection.BindingFlags systemFlags = System.Reflection.BindingFlags.FlattenHierarchy;
			if ((flags & IntelliPromptTypeMemberFlags.Public) == IntelliPromptTypeMemberFlags.Public)
				systemFlags |= System.Reflection.BindingFlags.Public;
			// Family, Assembly and Private all need NonPublic. The image switch below then filters
			// by the exact flag.
			if (((flags & IntelliPromptTypeMemberFlags.Family) == IntelliPromptTypeMemberFlags.Family) || ((flags & IntelliPromptTypeMemberFlags.Assembly) == IntelliPromptTypeMemberFlags.Assembly) || ((flags & IntelliPromptTypeMemberFlags.Private) == IntelliPromptTypeMemberFlags.Private))
				systemFlags |= System.Reflection.BindingFlags.NonPublic;
			if ((flags & IntelliPromptTypeMemberFlags.Instance) == IntelliPromptTypeMemberFlags.Instance)
				systemFlags |= System.Reflection.BindingFlags.Instance;
			if ((flags & IntelliPromptTypeMemberFlags.Static) == IntelliPromptTypeMemberFlags.Static)
				systemFlags |= System.Reflection.BindingFlags.Static;
			
			// Get the members
			System.Reflection.MemberInfo[] memberInfo = type.GetMembers(systemFlags);
			foreach (System.Reflection.MemberInfo member in memberInfo) {
				int imageIndex = -1;
				string strName = member.Name;
				string strCategory = member.MemberType.ToString().ToLower();
				// Names containing '.' are skipped, such as explicit interface implementations.
				if (strName.IndexOf('.') == -1) {

					switch (strCategory) {
						case "event":
							if (isEnum || ((flags & IntelliPromptTypeMemberFlags.Events) != IntelliPromptTypeMemberFlags.Events))
								break;
							
							// Removes the accessor prefixes so the item shows the event name.
							if (strName.StartsWith("add_")) {
								strName = strName.Substring(4);
							} else if (strName.StartsWith("remove_")) {
								strName = strName.Substring(7);
							}						

							if (((System.Reflection.EventInfo)member).GetAddMethod((systemFlags & System.Reflection.BindingFlags.NonPublic) == System.Reflection.BindingFlags.NonPublic).IsFamily && ((flags & IntelliPromptTypeMemberFlags.Family) == IntelliPromptTypeMemberFlags.Family))
								imageIndex = (int)IntelliPromptImageIndex.EventProtected;
							else if ((((System.Reflection.EventInfo)member).GetAddMethod((systemFlags & System.Reflection.BindingFlags.NonPublic) == System.Reflection.BindingFlags.NonPublic).IsFamilyOrAssembly) || 
								(((System.Reflection.EventInfo)member).GetAddMethod((systemFlags & System.Reflection.BindingFlags.NonPublic) == System.Reflection.BindingFlags.NonPublic).IsFamilyAndAssembly) ||
								(((System.Reflection.EventInfo)member).GetAddMethod((systemFlags & System.Reflection.BindingFlags.NonPublic) == System.Reflection.BindingFlags.NonPublic).IsAssembly)) {
								if ((flags & IntelliPromptTypeMemberFlags.Assembly) == IntelliPromptTypeMemberFlags.Assembly)
									imageIndex = (int)IntelliPromptImageIndex.EventInternal;
							} else if (((System.Reflection.EventInfo)member).GetAddMethod((systemFlags & System.Reflection.BindingFlags.NonPublic) == System.Reflection.BindingFlags.NonPublic).IsPrivate && ((flags & IntelliPromptTypeMemberFlags.Private) == IntelliPromptTypeMemberFlags.Private))
								imageIndex = (int)IntelliPromptImageIndex.EventPrivate;
							else if (((System.Reflection.EventInfo)member).GetAddMethod((systemFlags & System.Reflection.BindingFlags.NonPublic) == System.Reflection.BindingFlags.NonPublic).IsPublic && ((flags & IntelliPromptTypeMemberFlags.Public) == IntelliPromptTypeMemberFlags.Public))
								imageIndex = (int)IntelliPromptImageIndex.EventPublic;
							break;
						case "field":
							// Both literal and read-only fields are listed as constants. The
							// continue drops them entirely when Constants isn't requested.
							if ((((System.Reflection.FieldInfo)member).IsLiteral) || (((System.Reflection.FieldInfo)member).IsInitOnly)) {							
								if ((flags & IntelliPromptTypeMemberFlags.Constants) != IntelliPromptTypeMemberFlags.Constants)
									continue;
								
								if (((System.Reflection.FieldInfo)member).IsFamily && ((flags & IntelliPromptTypeMemberFlags.Family) == IntelliPromptTypeMemberFlags.Family))
									imageIndex = (int)IntelliPromptImageIndex.ConstantProtected;
								else if ((((System.Reflection.FieldInfo)member).IsFamilyOrAssembly) || 
									(((System.Reflection.FieldInfo)member).IsFamilyAndAssembly) ||
									(((System.Reflection.FieldInfo)member).IsAssembly)) {
									if ((flags & IntelliPromptTypeMemberFlags.Assembly) == IntelliPromptTypeMemberFlags.Assembly)
										imageIndex = (int)IntelliPromptImageIndex.ConstantInternal;
								} else if (((System.Reflection.FieldInfo)member).IsPrivate && ((flags & IntelliPromptTypeMemberFlags.Private) == IntelliPromptTypeMemberFlags.Private))
									imageIndex = (int)IntelliPromptImageIndex.ConstantPrivate;
								else if (((System.Reflection.FieldInfo)member).IsPublic && ((flags & IntelliPromptTypeMemberFlags.Public) == IntelliPromptTypeMemberFlags.Public))
									imageIndex = (isEnum ? (int)IntelliPromptImageIndex.EnumerationItem : (int)IntelliPromptImageIndex.ConstantPublic);
							} else {
								if ((flags & IntelliPromptTypeMemberFlags.Fields) != IntelliPromptTypeMemberFlags.Fields)
									continue;
							
								if (((System.Reflection.FieldInfo)member).IsFamily && ((flags & IntelliPromptTypeMemberFlags.Family) == IntelliPromptTypeMemberFlags.Family))
									imageIndex = (int)IntelliPromptImageIndex.FieldProtected;
								else if ((((System.Reflection.FieldInfo)member).IsFamilyOrAssembly) || 
									(((System.Reflection.FieldInfo)member).IsFamilyAndAssembly) ||
									(((System.Reflection.FieldInfo)member).IsAssembly)) {
									if ((flags & IntelliPromptTypeMemberFlags.Assembly) == IntelliPromptTypeMemberFlags.Assembly)
										imageIndex = (int)IntelliPromptImageIndex.FieldInternal;
								} else if (((System.Reflection.FieldInfo)member).IsPrivate && ((flags & IntelliPromptTypeMemberFlags.Private) == IntelliPromptTypeMemberFlags.Private))
									imageIndex = (int)IntelliPromptImageIndex.FieldPrivate;
								else if (((System.Reflection.FieldInfo)member).IsPublic && ((flags & IntelliPromptTypeMemberFlags.Public) == IntelliPromptTypeMemberFlags.Public))
									imageIndex = (int)IntelliPromptImageIndex.FieldPublic;
							}
							break;
						case "property":
							if (isEnum || ((flags & IntelliPromptTypeMemberFlags.Properties) != IntelliPromptTypeMemberFlags.Properties))
								break;

							if (strName.StartsWith("get_") || strName.StartsWith("set_")) 
								strName = strName.Substring(4);
							
							// Information retrieved from get method if there was one
							System.Reflection.MethodBase info = ((System.Reflection.PropertyInfo)member).GetGetMethod((systemFlags & System.Reflection.BindingFlags.NonPublic) == System.Reflection.BindingFlags.NonPublic);
							if (info == null)
								info = ((System.Reflection.PropertyInfo)member).GetSetMethod((systemFlags & System.Reflection.BindingFlags.NonPublic) == System.Reflection.BindingFlags.NonPublic);
								
							if (info.IsFamily && ((flags & IntelliPromptTypeMemberFlags.Family) == IntelliPromptTypeMemberFlags.Family))
								imageIndex = (int)IntelliPromptImageIndex.PropertyProtected;
							else if ((info.IsFamilyOrAssembly) || 
								(info.IsFamilyAndAssembly) ||
								(info.IsAssembly)) {
								if ((flags & IntelliPromptTypeMemberFlags.Assembly) == IntelliPromptTypeMemberFlags.Assembly)
									imageIndex = (int)IntelliPromptImageIndex.PropertyInternal;
							}
							else if (info.IsPrivate && ((flags & IntelliPromptTypeMemberFlags.Private) == IntelliPromptTypeMemberFlags.Private))
								imageIndex = (int)IntelliPromptImageIndex.PropertyPrivate;
							else if (info.IsPublic && ((flags & IntelliPromptTypeMemberFlags.Public) == IntelliPromptTypeMemberFlags.Public))
								imageIndex = (int)IntelliPromptImageIndex.PropertyPublic;
							break;
						case "method":
							// Accessor, operator and event methods are excluded because their
							// properties and events are listed on their own.
							if (isEnum || strName.StartsWith("get_") || strName.StartsWith("set_") || strName.StartsWith("op_") || strName.StartsWith("add_") || strName.StartsWith("remove_") || ((flags & IntelliPromptTypeMemberFlags.Methods) != IntelliPromptTypeMemberFlags.Methods))
								break;
							
							System.Reflection.MethodBase methodInfo = (System.Reflection.MethodBase)member;
							if (methodInfo.IsFamily && ((flags & IntelliPromptTypeMemberFlags.Family) == IntelliPromptTypeMemberFlags.Family))
								imageIndex = (int)IntelliPromptImageIndex.MethodProtected;
							else if ((methodInfo.IsFamilyOrAssembly) || 
								(methodInfo.IsFamilyAndAssembly) ||
								(methodInfo.IsAssembly)) {
								if ((flags & IntelliPromptTypeMemberFlags.Assembly) == IntelliPromptTypeMemberFlags.Assembly)
									imageIndex = (int)IntelliPromptImageIndex.MethodInternal;
							} else if (methodInfo.IsPrivate && ((flags & IntelliPromptTypeMemberFlags.Private) == IntelliPromptTypeMemberFlags.Private))
								imageIndex = (int)IntelliPromptImageIndex.MethodPrivate;
							else if (methodInfo.IsPublic && ((flags & IntelliPromptTypeMemberFlags.Public) == IntelliPromptTypeMemberFlags.Public))
								imageIndex = (int)IntelliPromptImageIndex.MethodPublic;
							break;
						case "nestedtype":
							if (isEnum || ((flags & IntelliPromptTypeMemberFlags.NestedTypes) != IntelliPromptTypeMemberFlags.NestedTypes))
								break;

							Type typeInfo = (Type)member;
							if (typeInfo.IsEnum) {
								if (typeInfo.IsNestedFamily && ((flags & IntelliPromptTypeMemberFlags.Family) == IntelliPromptTypeMemberFlags.Family))
									imageIndex = (int)IntelliPromptImageIndex.EnumerationProtected;
								else if ((typeInfo.IsNestedFamORAssem) || 
									(typeInfo.IsNestedFamANDAssem) ||
									(typeInfo.IsNestedAssembly)) {
									if ((flags & IntelliPromptTypeMemberFlags.Assembly) == IntelliPromptTypeMemberFlags.Assembly)
										imageIndex = (int)IntelliPromptImageIndex.EnumerationInternal;
								} else if (typeInfo.IsNestedPrivate && ((flags & IntelliPromptTypeMemberFlags.Private) == IntelliPromptTypeMemberFlags.Private))
									imageIndex = (int)IntelliPromptImageIndex.EnumerationPrivate;
								else if (typeInfo.IsNestedPublic && ((flags & IntelliPromptTypeMemberFlags.Public) == IntelliPromptTypeMemberFlags.Public))
									imageIndex = (int)IntelliPromptImageIndex.EnumerationPublic;
							} else if (typeInfo.IsInterface) {
								if (typeInfo.IsNestedFamily && ((flags & IntelliPromptTypeMemberFlags.Family) == IntelliPromptTypeMemberFlags.Family))
									imageIndex = (int)IntelliPromptImageIndex.InterfaceProtected;
								else if ((typeInfo.IsNestedFamORAssem) || 
									(typeInfo.IsNestedFamANDAssem) ||
									(typeInfo.IsNestedAssembly)) {
									if ((flags & IntelliPromptTypeMemberFlags.Assembly) == IntelliPromptTypeMemberFlags.Assembly)
										imageIndex = (int)IntelliPromptImageIndex.InterfaceInternal;
								} else if (typeInfo.IsNestedPrivate && ((flags & IntelliPromptTypeMemberFlags.Private) == IntelliPromptTypeMemberFlags.Private))
									imageIndex = (int)IntelliPromptImageIndex.InterfacePrivate;
								else if (typeInfo.IsNestedPublic && ((flags & IntelliPromptTypeMemberFlags.Public) == IntelliPromptTypeMemberFlags.Public))
									imageIndex = (int)IntelliPromptImageIndex.InterfacePublic;
							} else if (typeInfo.IsValueType) {
								if (typeInfo.IsNestedFamily  && ((flags & IntelliPromptTypeMemberFlags.Family) == IntelliPromptTypeMemberFlags.Family))
									imageIndex = (int)IntelliPromptImageIndex.StructureProtected;
								else if ((typeInfo.IsNestedFamORAssem) || 
									(typeInfo.IsNestedFamANDAssem) ||
									(typeInfo.IsNestedAssembly)) {
									if ((flags & IntelliPromptTypeMemberFlags.Assembly) == IntelliPromptTypeMemberFlags.Assembly)
										imageIndex = (int)IntelliPromptImageIndex.StructureInternal;
								} else if (typeInfo.IsNestedPrivate && ((flags & IntelliPromptTypeMemberFlags.Private) == IntelliPromptTypeMemberFlags.Private))
									imageIndex = (int)IntelliPromptImageIndex.StructurePrivate;
								else if (typeInfo.IsNestedPublic && ((flags & IntelliPromptTypeMemberFlags.Public) == IntelliPromptTypeMemberFlags.Public))
									imageIndex = (int)IntelliPromptImageIndex.StructurePublic;
							} else if (typeInfo.IsSubclassOf(typeof(Delegate))) {
								if (typeInfo.IsNestedFamily && ((flags & IntelliPromptTypeMemberFlags.Family) == IntelliPromptTypeMemberFlags.Family))
									imageIndex = (int)IntelliPromptImageIndex.DelegateProtected;
								else if ((typeInfo.IsNestedFamORAssem) || 
									(typeInfo.IsNestedFamANDAssem) ||
									(typeInfo.IsNestedAssembly)) {
									if ((flags & IntelliPromptTypeMemberFlags.Assembly) == IntelliPromptTypeMemberFlags.Assembly)
										imageIndex = (int)IntelliPromptImageIndex.DelegateInternal;
								} else if (typeInfo.IsNestedPrivate && ((flags & IntelliPromptTypeMemberFlags.Private) == IntelliPromptTypeMemberFlags.Private))
									imageIndex = (int)IntelliPromptImageIndex.DelegatePrivate;
								else if (typeInfo.IsNestedPublic && ((flags & IntelliPromptTypeMemberFlags.Public) == IntelliPromptTypeMemberFlags.Public))
									imageIndex = (int)IntelliPromptImageIndex.DelegatePublic;
							} else {
								if (typeInfo.IsNestedFamily  && ((flags & IntelliPromptTypeMemberFlags.Family) == IntelliPromptTypeMemberFlags.Family))
									imageIndex = (int)IntelliPromptImageIndex.ClassProtected;
								else if ((typeInfo.IsNestedFamORAssem) || 
									(typeInfo.IsNestedFamANDAssem) ||
									(typeInfo.IsNestedAssembly)) {
									if ((flags & IntelliPromptTypeMemberFlags.Assembly) == IntelliPromptTypeMemberFlags.Assembly)
										imageIndex = (int)IntelliPromptImageIndex.ClassInternal;
								} else if (typeInfo.IsNestedPrivate && ((flags & IntelliPromptTypeMemberFlags.Private) == IntelliPromptTypeMemberFlags.Private))
									imageIndex = (int)IntelliPromptImageIndex.ClassPrivate;
								else if (typeInfo.IsNestedPublic && ((flags & IntelliPromptTypeMemberFlags.Public) == IntelliPromptTypeMemberFlags.Public))
									imageIndex = (int)IntelliPromptImageIndex.ClassPublic;
							}
							break;
					}
					
					// Add it if found
					if ((imageIndex != -1) && (!strNames.Contains(strName))) {
						strNames.Add(strName);
						memberListItems.Add(new IntelliPromptMemberListItem(strName, imageIndex, member));
					}
				}
			}
			
			IntelliPromptMemberListItem[] itemsTemp = new IntelliPromptMemberListItem[memberListItems.Count];
			if (memberListItems.Count > 0)
				memberListItems.CopyTo(0, itemsTemp, 0, memberListItems.Count);
			return itemsTemp;
		}

		/// <summary>
		/// Aborts the auto-complete member list window.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void Abort() {
			// The DialogResult is set before hiding so the popup can tell an abort from a
			// completion. Complete sets OK the same way.
			if ((popup != null) && (popup.Visible)) {
				popup.DialogResult = DialogResult.Abort;
				popup.HidePopup(null);
			}
		}
		
		/// <summary>
		/// Adds an item to the collection.
		/// </summary>
		/// <param name="item">An item to add.</param>
		public void Add(IntelliPromptMemberListItem item) {
			EnsurePopupCreated();
			popup.ListBox.Items.Add(item);
		}
		
		/// <summary>
		/// Adds a range of items to the collection.
		/// </summary>
		/// <param name="items">A range of items to add.</param>
		public void AddRange(IntelliPromptMemberListItem[] items) {
			EnsurePopupCreated();
			if ((items != null) && (items.Length > 0))
				popup.ListBox.Items.AddRange(items);
		}
		
		/// <summary>
		/// Adds a list of member list items retrieved through reflection.
		/// </summary>
		/// <param name="assemblies">An array of assemblies for which members will be retrieved.</param>
		/// <param name="flags">An array of IntelliPromptNamespaceAndTypeFlags values for which members will be retrieved.</param>
		/// <param name="namespaceNames">A StringCollection indicating the namespaces to retrieve members from.</param>
		/// <param name="mustInheritFrom">A Type that any retrieved classes must inherit from.  Specify null to bypass this and get all classes.</param>
		/// <param name="ignoreCase">Whether case is ignored when matching namespace names.  Specify true if ignoring case; otherwise false.</param>
		public void AddReflectionForAssemblyNamespacesAndTypes(System.Reflection.Assembly[] assemblies, IntelliPromptNamespaceAndTypeFlags[] flags, StringCollection namespaceNames, Type mustInheritFrom, bool ignoreCase) {
			AddRange(GetItemReflectionForAssemblyNamespacesAndTypes(assemblies, flags, namespaceNames, mustInheritFrom, ignoreCase));
		}
		
		/// <summary>
		/// Adds a list of member list items retrieved through reflection.
		/// </summary>
		/// <param name="type">The Type for which members will be retrieved.</param>
		/// <param name="flags">Logically combined IntelliPromptTypeMemberFlags values for which members will be retrieved.</param>
		public void AddReflectionForTypeMembers(Type type, IntelliPromptTypeMemberFlags flags) {
			AddRange(GetItemReflectionForTypeMembers(type, flags));
		}	
		
		/// <summary>
		/// Gets or sets the characters that are allowed to be typed while the member list pop-up is open without completing the list.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public CharClass AllowedCharacters {
			get {
				return allowedCharacters;
			}
			set {
				if (value == null)
					throw new System.ArgumentNullException();
				allowedCharacters = value;
			}
		}
		
		/// <summary>
		/// Resets the AllowedCharacters property to its default value.
		/// </summary>
		public virtual void ResetAllowedCharacters() {
			// By default only '_' may be typed without ending the word.
			this.AllowedCharacters = new CharClass('_');
		}
		
		/// <summary>
		/// Gets or sets whether to match items using case sensitive comparisons.
		/// </summary>
		[Category("Behavior"), Description("Whether to match items using case sensitive comparisons."), DefaultValue(true)]
		public bool CaseSensitiveMatch {
			get {
				// With no popup yet, this reports true, matching DefaultValue.
				return (popup == null) || popup.ListBox.CaseSensitiveMatch;
			}
			set {
				EnsurePopupCreated();
				popup.ListBox.CaseSensitiveMatch = value;
			}
		}

		/// <summary>
		/// Clears the collection.
		/// </summary>
		public void Clear() {
			if (popup != null)
				popup.ListBox.Items.Clear();
		}

		/// <summary>
		/// Finishes the auto-complete member list window.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void Complete(KeyPressEventArgs keyArgs = null) {
			if ((popup != null) && (popup.Visible)) {
				
				// Get out if nothing visible
				if (popup.ListBox.SelectedIndex == -1) {
					Abort();
					return;
				}

				popup.DialogResult = DialogResult.OK;
				popup.HidePopup(keyArgs);
			}
		}

		/// <summary>
		/// Gets the TextRange indicating the area to be completed.
		/// </summary>
		public TextRange CompleteRange {
			get {
				return new TextRange(this.offset, this.offset + this.length);
			}
		}
		
		/// <summary>
		/// Completes the word at the specified offset.
		/// </summary>
		/// <param name="offset">The offset position.</param>
		/// <param name="length">The length of the text being completed.</param>
		/// <returns>true if the item was completed automatically; otherwise false.</returns>
		public bool CompleteWord(int offset, int length) {
			if (popup == null)
				return false;

			// Ensure there are items
			if (popup.ListBox.Items.Count <= 0)
				throw new System.ApplicationException("There must be at least one item in the auto-complete list.");
			
			this.currentView = intelliPrompt.SyntaxEditor.SelectedView;
			this.offset		= offset;
			this.length		= length;
			
			if (offset < 0) 
				throw new System.ApplicationException("The member list initial offset must be greater than or equal to zero.");
			// Unlike Show, CompleteWord needs at least one char of typed text to match.
			if (length <= 0) 
				throw new System.ApplicationException("The member list initial length must be at least one.");
				
			// Get the pre-filter context text
			string contextText = string.Empty;
			if (length > 0)
				contextText = this.currentView.SyntaxEditor.Document.GetSubstring(offset, length);
							
			// Filter
			this.filterLastContextText		= contextText;
			bool foundExactMatch			= popup.ListBox.SelectByText(matchBasedOnItemPreText, maximumMembers, contextText);

			// Make sure a single selection was attained and that it isn't virtual
			if ((popup.ListBox.SelectedIndex != -1) && (!popup.ListBox.IsSelectionVirtual)) {

				// Determine if matching the same text
				bool matchedSameText				= foundExactMatch;
				if (!matchedSameText) {
					// Check if after
					if (popup.ListBox.SelectedIndex + 1 < popup.ListBox.Items.Count) {
						string postText				= popup.ListBox.GetItemText(popup.ListBox.Items[popup.ListBox.SelectedIndex + 1]);
						matchedSameText				= (contextText.Length <= postText.Length) && (string.Compare(contextText, postText.Substring(0, contextText.Length), true) == 0);
					}
					// Check if before
					if ((!matchedSameText) && (popup.ListBox.SelectedIndex > 0)) {
						string preText				= popup.ListBox.GetItemText(popup.ListBox.Items[popup.ListBox.SelectedIndex - 1]);
						matchedSameText				= (contextText.Length <= preText.Length) && (string.Compare(contextText, preText.Substring(0, contextText.Length), true) == 0);
					}
				}

				if (!matchedSameText) {
					if (this.Visible) 
						Complete();
					else
						PerformAutoComplete(null);
					return true;
				}
			}
			
			// An already visible list is left as it is. false means nothing was inserted.
			if (this.Visible) 
				return false;
			
			// Show the member list
			Show(offset, length);
			return false;
		}

		/// <summary>
		/// Determines whether the collection contains an item.
		/// </summary>
		/// <param name="value">The item to locate.</param>
		/// <returns>true if the item is in the collection; otherwise false.</returns>
		public virtual bool Contains(IntelliPromptMemberListItem value) {
			return (this.IndexOf(value) != -1);
		}
		
		/// <summary>
		/// Gets or sets the context data for the member list.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object Context {
			get {
				return this.context;
			}
			set {
				this.context = value;
			}
		}
		
		/// <summary>
		/// Copies the collection to an array.
		/// </summary>
		/// <param name="array">The array to copy to.</param>
		/// <param name="startIndex">The starting index in the array.</param>
		public virtual void CopyTo(Array array, int startIndex) {
			EnsurePopupCreated();
			for (int index = 0; index < this.Count; index++) 
				array.SetValue(popup.ListBox.Items[index], startIndex + index);
		}
			
		/// <summary>
		/// Gets the number of items in the collection.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual int Count {
			get {
				if (popup != null)
					return popup.ListBox.Items.Count;
				else
					return 0;
			}
		}
		
		/// <summary>
		/// Gets or sets the font used to display the description tip.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public System.Drawing.Font DescriptionTipFont {
			get {
				EnsurePopupCreated();
				return popup.DescriptionTipFont;
			}
			set {
				EnsurePopupCreated();
				popup.DescriptionTipFont = value;
			}
		}

		/// <summary>
		/// Performs the actual disposal of the object.
		/// </summary>
		/// <param name="disposing">true to release both managed and unmanaged resources; false to release unmanaged resources only.</param>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				// Release managed resources here
				if (this.mouseHook != null) {
					this.mouseHook.Dispose();
					this.mouseHook = null;
				}
				this.currentView = null;
				if (popup != null) {
					popup.Hiding -= new EventHandler(popup_Hiding);
					popup.Dispose();
					popup = null;
				}
			}

			// Allow the base class to dispose as well
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Gets or sets the font for the member list window.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public System.Drawing.Font Font {
			get {
				EnsurePopupCreated();
				return popup.ListBox.Font;
			}
			set {
				EnsurePopupCreated();
				popup.ListBox.Font = value;
			}
		}

		/// <summary>
		/// Gets the enumerator for the collection.
		/// </summary>
		/// <returns>The enumerator for the collection.</returns>
		public virtual IEnumerator GetEnumerator() {
			EnsurePopupCreated();
			return popup.ListBox.Items.GetEnumerator();
		}
		
		/// <summary>
		/// Gets or sets whether to hide the member list when the parent form is deactivated.
		/// </summary>
		[Category("Behavior"), Description("Whether to hide the member list when the parent form is deactivated."), DefaultValue(true)]
		public bool HideOnParentFormDeactivate {
			get {
				return hideOnParentFormDeactivate;
			}
			set {
				hideOnParentFormDeactivate = value;
			}
		}
		
		/// <summary>
		/// Gets or sets the ImageList.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ImageList ImageList {
			get {
				if (popup != null)
					return popup.ListBox.ImageList;
				else
					return null;
			}
			set {
				EnsurePopupCreated();
				popup.ListBox.ImageList = value;
			}
		}

		/// <summary>
		/// Gets the index of an item in the collection.
		/// </summary>
		/// <param name="value">The item to locate.</param>
		/// <returns>The index of the item, or -1 if not found.</returns>
		public virtual int IndexOf(IntelliPromptMemberListItem value) {
			if (popup != null)
				return popup.ListBox.Items.IndexOf(value);
			else
				return -1;
		}
		
		/// <summary>
		/// Gets whether there is a virtual selection.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsSelectionVirtual {
			get {
				return ((popup != null) && (popup.ListBox.IsSelectionVirtual));
			}
		}
		
		/// <summary>
		/// Gets a value indicating whether access to the collection is thread-safe.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool IsSynchronized {
			get {
				return false;
			}
		}
		
		/// <summary>
		/// Gets or sets whether to match typed text to an item's AutoCompletePreText.
		/// </summary>
		[Category("Behavior"), Description("Whether to match typed text to an item's AutoCompletePreText."), DefaultValue(true)]
		public bool MatchBasedOnItemPreText {
			get {
				return matchBasedOnItemPreText;
			}
			set {
				matchBasedOnItemPreText = value;
			}
		}
		
		/// <summary>
		/// Removes an item from the collection.
		/// </summary>
		/// <param name="item">The item to remove.</param>
		public void Remove(IntelliPromptMemberListItem item) {
			if (popup != null)
				popup.ListBox.Items.Remove(item);
		}

		/// <summary>
		/// Removes an item from the collection.
		/// </summary>
		/// <param name="index">The index of the item to remove.</param>
		public void RemoveAt(int index) {
			if (popup != null)
				popup.ListBox.Items.RemoveAt(index);
		}

		/// <summary>
		/// Gets or sets whether a full match only occurs if the text being matched is the same as the matched item's text.
		/// </summary>
		[Category("Behavior"), Description("Whether a full match only occurs if the text being matched is the same as the matched item's text."), DefaultValue(false)]
		public bool RequiresExactMatch {
			get {
				return (popup != null) && popup.ListBox.RequiresExactMatch;
			}
			set {
				EnsurePopupCreated();
				popup.ListBox.RequiresExactMatch = value;
			}
		}
		
		/// <summary>
		/// Gets or sets the selected item.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IntelliPromptMemberListItem SelectedItem {
			get {
				if (popup != null)
					return (IntelliPromptMemberListItem)popup.ListBox.SelectedItem;
				else
					return null;
			}
			set {
				EnsurePopupCreated();
				popup.ListBox.SelectedItem = value;
			}
		}

		/// <summary>
		/// Shows the auto-complete member list window.
		/// </summary>
		public void Show() {
			// Opens at the selection end with an empty range, so every item is listed.
			Show(intelliPrompt.SyntaxEditor.SelectedView.Selection.EndOffset, 0);
		}
		
		/// <summary>
		/// Recalculates the selected item.
		/// </summary>
		/// <param name="text">The text to match.</param>
		public void RecalculateSelectedItem(string text) {
			// Matches against item text rather than pre-text.
			this.popup.ListBox.SelectByText(false, this.maximumMembers, text);
		}

		/// <summary>
		/// Shows the auto-complete member list window.
		/// </summary>
		/// <param name="offset">The offset at which the contents in list is to be inserted.</param>
		/// <param name="length">The length being matched.</param>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void Show(int offset, int length) {
			EnsurePopupCreated();
			
			// Ensure there are items
			if (popup.ListBox.Items.Count <= 0)
				throw new System.ApplicationException("There must be at least one item in the auto-complete list.");

			// Determine if the control had focus before the auto-complete list appeared (so we can restore it after any insertions from the list performed)
			bool controlHadFocus = intelliPrompt.SyntaxEditor.Focused;
			
			this.currentView = this.intelliPrompt.SyntaxEditor.SelectedView;
			this.offset			= offset;
			this.length			= length;
			if (offset < 0) 
				throw new System.ApplicationException("The member list initial offset must be greater than or equal to zero.");
			if (length < 0) 
				throw new System.ApplicationException("The member list initial length must be greater than or equal to zero.");

			// Get the pre-filter context text
			string contextText = string.Empty;
			if (length > 0)
				contextText = this.currentView.SyntaxEditor.Document.GetSubstring(offset, length);
							
			// Filter
			this.filterLastContextText = contextText;
			popup.ListBox.SelectByText(this.matchBasedOnItemPreText, this.maximumMembers, contextText);
					
			// Figure out the location
			Rectangle rectExclude		= this.currentView.GetCharacterBounds(offset);
			rectExclude					= intelliPrompt.SyntaxEditor.InflateCaretPopupExclusionZone(rectExclude);

			// Width is the ideal item width plus 8 and a scrollbar. Height shows up to
			// maximumMembers rows plus 8. For example, 16px rows, 13 rows and 20 items give
			// 13*16+8 = 216.
			Size sizeToUse				= new Size(popup.ListBox.IdealWidth + 8 + SystemInformation.VerticalScrollBarWidth, (popup.ListBox.Items.Count > maximumMembers ? popup.ListBox.ItemHeight * maximumMembers : popup.ListBox.ItemHeight * popup.ListBox.Items.Count) + 8);
			Point pointToUse;
			// When parameter info is open the list goes above it. If that runs off the top of the
			// screen, it goes below the parameter info instead.
			if (intelliPrompt.ParameterInfo.Visible) {
				// Position it above the parameter info
				pointToUse = intelliPrompt.SyntaxEditor.PointToScreen(new Point(rectExclude.Left - 6, rectExclude.Top - sizeToUse.Height));
				
				// Handle the instance where it is now too far to the top of the screen
				if (pointToUse.Y < Screen.FromPoint(pointToUse).WorkingArea.Top)
					pointToUse = new Point(pointToUse.X, intelliPrompt.ParameterInfo.Bounds.Bottom + 1);
			} else {
				// Show below the current selection
				pointToUse = intelliPrompt.SyntaxEditor.PointToScreen(new Point(rectExclude.Left - 6, rectExclude.Bottom));
			}
			
			// We need to move to the left a bit so the 2 icons columns match up as much as possible to where they would be in 2 columns
			// The 3 pixels are to account for the left border (2 pixels) and to provide a little spacing
			if (this.ImageList != null)
				pointToUse.X -= (this.ImageList.ImageSize.Width + 3);
			
			// Check if too far right
			Screen foundScreen = Screen.FromPoint(pointToUse);
			if (pointToUse.X + sizeToUse.Width >= foundScreen.WorkingArea.Right)
				pointToUse.X = foundScreen.WorkingArea.Right - sizeToUse.Width - 1;
			
			// Check if too far left
			if (pointToUse.X < foundScreen.WorkingArea.Left)
				pointToUse.X = foundScreen.WorkingArea.Left;

			// Check if too far down
			if (pointToUse.Y + sizeToUse.Height >= foundScreen.WorkingArea.Bottom)
				pointToUse.Y -= (rectExclude.Height + sizeToUse.Height + 1);
			
			// Check if too far up
			if (pointToUse.Y < foundScreen.WorkingArea.Top)
				pointToUse.Y = foundScreen.WorkingArea.Top;

			// Recalculate location and size
			this.popup.Bounds			= new Rectangle(pointToUse, sizeToUse);
			
			// Show the popup
			if (this.Visible)
				this.popup.Invalidate();
			else {
				// Reset so the result left by a previous close doesn't carry over.
				this.popup.DialogResult = DialogResult.None;
				this.popup.ShowPopup(intelliPrompt.SyntaxEditor, false);
				if (controlHadFocus)
					intelliPrompt.SyntaxEditor.Focus();

				if (this.mouseHook == null)
					this.mouseHook = new MouseHook(this);

				// Registered after showing. popup_Hiding removes this registration again.
				intelliPrompt.SyntaxEditor.EditModeHandlerAdd(this);
			}
		}
		
		/// <summary>
		/// Gets or sets whether to auto-sort the contents of the list.
		/// </summary>
		[Category("Behavior"), Description("Whether to auto-sort the contents of the list."), DefaultValue(true)]
		public bool Sorted {
			get {
				// With no popup yet, this reports true, matching DefaultValue.
				return (popup == null) || popup.ListBox.Sorted;
			}
			set {
				EnsurePopupCreated();
				popup.ListBox.Sorted = value;
			}
		}
		
		/// <summary>
		/// Gets an object that can be used to synchronize access to the collection.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual object SyncRoot {
			get {
				// Returns null, together with IsSynchronized being false.
				return null;
			}
		}
		
		/// <summary>
		/// Gets or sets a tag value.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object Tag {
			get {
				return tag;
			}
			set {
				tag = value;
			}
		}

		/// <summary>
		/// Gets or sets an item in the collection.
		/// </summary>
		public IntelliPromptMemberListItem this[int index] {
			get {
				if (popup != null)
					return (IntelliPromptMemberListItem)popup.ListBox.Items[index];
				else
					return null;
			}
			set {
				EnsurePopupCreated();
				popup.ListBox.Items[index] = value;
			}
		}
		
		/// <summary>
		/// Displays the tooltip associated with the selected member list item immediately.
		/// </summary>
		public void UpdateDescriptionTip() {
			if (popup != null)
				popup.UpdateDescriptionTip();
		}
		
		/// <summary>
		/// Gets whether the member list is visible.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Visible {
			get {
				if (popup != null)
					return popup.Visible;
				else
					return false;
			}
		}
		
	}

	#pragma warning restore 108

}
