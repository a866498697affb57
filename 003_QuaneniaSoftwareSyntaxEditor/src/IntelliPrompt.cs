using System.ComponentModel;
using System.Globalization;
using System.Text;
using QuaneniaSoftware.ComponentModel;


namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents the IntelliPrompt engine of a <see cref="SyntaxEditor"/>.
	/// </summary>
	[TypeConverter(typeof(ExpandableNullableObjectConverter))]
	public class IntelliPrompt : DisposableObject {

        #region Static Methods
        /// <summary>
        /// Escapes the specified text for use within a tooltip and returns it.
        /// </summary>
        /// <param name="text">The text to escape.</param>
        /// <returns>The escaped text.</returns>
        public static string EscapeMarkupText(string text) {
            // A null input passes through as null, while an empty string yields an empty string.
            if (text == null) return null;

            StringBuilder result = new StringBuilder();
            foreach (char c in text) {
                switch (c) {
                    // Carriage returns are dropped, so a CRLF sequence produces a single break
                    // from its '\n'.
                    case '\r':
                        break;
                    case '\n':
                        result.Append("<br />");
                        break;
                    case '>':
                        result.Append("&gt;");
                        break;
                    case '&':
                        result.Append("&amp;");
                        break;
                    case '"':
                        result.Append("&quot;");
                        break;
                    case '<':
                        result.Append("&lt;");
                        break;
                    default:
                        // Allowing high-ANSI characters causes a rendering problem in the browser
                        if (c >= 160) result.Append("&#" + ((int)c).ToString(NumberFormatInfo.InvariantInfo) + ";");
                        else result.Append(c);
                        break;
                }
            }

            return result.ToString();
        }

        #endregion

        IntelliPromptCodeSnippets	    codeSnippets;				// IntelliPromptCodeSnippets
		bool						    dropShadowEnabled;			// boolean
		IntelliPromptMemberList	        memberList;					// IntelliPromptMemberList
		IntelliPromptParameterInfo	    parameterInfo;				// IntelliPromptParameterInfo
		IntelliPromptQuickInfo		    quickInfo;					// IntelliPromptQuickInfo
		IntelliPromptSmartTag		    smartTag;					// IntelliPromptSmartTag
		SyntaxEditor				    syntaxEditor;				// SyntaxEditor

		internal IntelliPrompt(SyntaxEditor syntaxEditor) : base() {
			this.syntaxEditor = syntaxEditor;
		}
        
        internal void ArrangePopups() {
        }

        internal void HideAllPopups() {
			// Only popups that were already created are touched; using the properties here would
			// create them just to hide them.
			if ((memberList != null) && (memberList.Visible))
                memberList.Abort();

            if ((parameterInfo != null) && (parameterInfo.Visible))
                parameterInfo.Hide();

            if ((quickInfo != null) && (quickInfo.Visible))
                quickInfo.Hide();

            if ((smartTag != null) && (smartTag.Visible))
                smartTag.Hide();
        }
        
        internal bool IsFocusablePopupVisible {
            // This goes through the lazy properties, so checking visibility creates any popup that
            // does not exist yet.
            get { return (this.MemberList.Visible || this.ParameterInfo.Visible || this.SmartTag.Visible); }
        }

        internal SyntaxEditor SyntaxEditor {
            get { return syntaxEditor; }
        }

		/// <summary>
		/// Gets the object that provides access to all IntelliPrompt code snippet features.
		/// </summary>
        [Category("Behavior")]
        [Description("The object that provides access to all IntelliPrompt code snippet features.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IntelliPromptCodeSnippets CodeSnippets {
			get {
                if (codeSnippets == null) codeSnippets = new IntelliPromptCodeSnippets(this);
				return codeSnippets;
			}
		}

		/// <summary>
		/// Releases the unmanaged resources used and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing"><b>true</b> to release both managed and unmanaged resources; <b>false</b> to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing) {
			// Each child is set to null after disposal, so a later property access creates a new
			// instance instead of reusing a disposed one.
			if (disposing) {
				if (codeSnippets != null) {
					codeSnippets.Dispose();
					codeSnippets = null;
				}

				if (memberList != null) {
					memberList.Dispose();
					memberList = null;
				}

				if (parameterInfo != null) {
					parameterInfo.Dispose();
					parameterInfo = null;
				}

				if (quickInfo != null) {
					quickInfo.Dispose();
					quickInfo = null;
				}

				if (smartTag != null) {
					smartTag.Dispose();
					smartTag = null;
				}
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Gets or sets whether drop shadows are enabled on IntelliPrompt popups.
		/// </summary>
		[Category("Appearance")]
		[Description("Whether drop shadows are enabled on IntelliPrompt popups.")]
		[DefaultValue(false)]
		public bool DropShadowEnabled {
			get { return dropShadowEnabled; }
			set {
				// Make sure the new value is different
				if (dropShadowEnabled == value) return;
				
				dropShadowEnabled = value;
                // Going through the properties creates each popup, so all of them, including ones
                // created later, hold the current setting.
                CodeSnippets.SetDropShadowEnabled(value);
                MemberList.SetDropShadowEnabled(value);
                ParameterInfo.SetDropShadowEnabled(value);
                QuickInfo.SetDropShadowEnabled(value);
                SmartTag.SetDropShadowEnabled(value);
			}
		}

		/// <summary>
		/// Gets the object that provides access to all IntelliPrompt member list features.
		/// </summary>
        [Category("Behavior")]
        [Description("The object that provides access to all IntelliPrompt member list features.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IntelliPromptMemberList MemberList {
			get {
                // The member list is created on first access and keeps this engine as its owner.
                if (memberList == null) memberList = new IntelliPromptMemberList(this);
				return memberList;
			}
		}

		/// <summary>
		/// Gets the object that provides access to all IntelliPrompt parameter info tooltip features.
		/// </summary>
        [Category("Behavior")]
        [Description("The object that provides access to all IntelliPrompt parameter info tooltip features.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IntelliPromptParameterInfo ParameterInfo {
			get {
                if (parameterInfo == null) parameterInfo = new IntelliPromptParameterInfo(this);
				return parameterInfo;
			}
		}

		/// <summary>
		/// Gets the object that provides access to all IntelliPrompt quick info tooltip features.
		/// </summary>
        [Category("Behavior")]
        [Description("The object that provides access to all IntelliPrompt quick info tooltip features.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IntelliPromptQuickInfo QuickInfo {
			get {
                if (quickInfo == null) quickInfo = new IntelliPromptQuickInfo(this);
				return quickInfo;
			}
		}

		/// <summary>
		/// Gets the object that provides access to all IntelliPrompt smart tag tooltip features.
		/// </summary>
        [Category("Behavior")]
        [Description("The object that provides access to all IntelliPrompt smart tag tooltip features.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IntelliPromptSmartTag SmartTag {
			get {
                if (smartTag == null) smartTag = new IntelliPromptSmartTag(this);
				return smartTag;
			}
		}
	}
}
