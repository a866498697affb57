namespace QuaneniaSoftware.SyntaxEditor
{
	using System.Drawing;


	/// <summary>
	/// Represents an indicator reserved for code snippet fields.
	/// </summary>
	public class CodeSnippetIndicator : SpanIndicator
	{
		
		private string declarationID;
		private HighlightingStyle dependentFieldHighlightingStyle;
		/// <summary>
		/// When this is set, the span grows on boundary typing even if it is dependent; see
		/// ExpandOnBoundaries.
		/// </summary>
		private bool forceExpandOnBoundaries;
		private HighlightingStyle fieldHighlightingStyle;
		private bool isActive;
		private bool isDependent;
		private bool isEditable;

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetIndicator"/> class.
		/// </summary>
		/// <param name="declarationID">The field declaration ID.</param>
		/// <param name="fieldHighlightingStyle">The highlighting style for independent code snippet fields.</param>
		/// <param name="dependentFieldHighlightingStyle">The highlighting style for dependent code snippet fields.</param>
		internal CodeSnippetIndicator(string declarationID, HighlightingStyle fieldHighlightingStyle, HighlightingStyle dependentFieldHighlightingStyle) : base(CodeSnippetIndicator.DefaultName)
		{
			this.declarationID = declarationID;
			this.fieldHighlightingStyle = fieldHighlightingStyle;
			this.dependentFieldHighlightingStyle = dependentFieldHighlightingStyle;
		}

		/// <summary>
		/// Gets or sets a value indicating whether to force the span to expand when boundary text is typed, regardless if the indicator is dependent or not.
		/// </summary>
		/// <value>
		/// 	<c>true</c> to force expansion; otherwise, <c>false</c> (the standard span behavior).
		/// </value>
		internal bool ForceExpandOnBoundaries
		{
			get
			{
				return this.forceExpandOnBoundaries;
			}
			set
			{
				this.forceExpandOnBoundaries = value;
			}
		}

		/// <summary>
		/// Gets a value indicating whether zero length spans are allowed.
		/// </summary>
		protected internal override bool AllowZeroLength
		{
			get
			{
				// A field whose value is empty must still keep a position to type into.
				return true;
			}
		}

		/// <summary>
		/// Applies the indicator's highlighting style adornments.
		/// </summary>
		/// <param name="resolver">The highlighting style resolver.</param>
		protected internal override void ApplyHighlightingStyleAdornments(HighlightingStyleResolver resolver)
		{
			// Borders are drawn only on the active, editable field. A dependent field gets a
			// dotted black border and an independent one a solid black border when no style is
			// supplied.
			if ((this.isActive) && (this.isEditable))
			{
				if (this.isDependent)
				{
					if (this.dependentFieldHighlightingStyle != null)
						resolver.ApplyHighlightingStyleAdornments(this.dependentFieldHighlightingStyle);
					else
						resolver.ApplyBorder(Color.Black, HighlightingStyleLineStyle.Dot, HighlightingStyleBorderCornerStyle.Square);
				}
				else
				{
					if (this.fieldHighlightingStyle != null)
						resolver.ApplyHighlightingStyleAdornments(this.fieldHighlightingStyle);
					else
						resolver.ApplyBorder(Color.Black, HighlightingStyleLineStyle.Solid, HighlightingStyleBorderCornerStyle.Square);
				}
			}
		}

		/// <summary>
		/// Applies the indicator's highlighting style colors.
		/// </summary>
		/// <param name="resolver">The highlighting style resolver.</param>
		protected internal override void ApplyHighlightingStyleColors(HighlightingStyleResolver resolver)
		{
			// Dependent fields are tinted only while active and only with a supplied style.
			// Independent fields always get a fill, using a default green when no style is
			// supplied.
			if (this.isEditable)
			{
				if (this.isDependent)
				{
					if ((this.isActive) && (this.dependentFieldHighlightingStyle != null))
						resolver.ApplyHighlightingStyleColors(this.dependentFieldHighlightingStyle);
				}
				else
				{
					if (this.fieldHighlightingStyle != null)
						resolver.ApplyHighlightingStyleColors(this.fieldHighlightingStyle);
					else
						resolver.SetBackColor(Color.FromArgb(180, 228, 180));
				}
			}
		}

		/// <summary>
		/// Gets the field declaration ID.
		/// </summary>
		public string DeclarationID
		{
			get
			{
				return this.declarationID;
			}
		}

		/// <summary>
		/// Gets the default name used for all code snippet field indicators.
		/// </summary>
		public static string DefaultName
		{
			get
			{
				return "CodeSnippetIndicator";
			}
		}

		/// <summary>
		/// Gets a value indicating whether the span expands when text is typed at its boundaries.
		/// </summary>
		protected internal override bool ExpandOnBoundaries
		{
			get
			{
				// Dependent fields normally don't grow, so typing next to one doesn't extend text
				// that mirrors another field.
				return ((forceExpandOnBoundaries) || (!this.isDependent));
			}
		}

		/// <summary>
		/// Gets a value indicating whether the span alters the font attributes of the syntax language element.
		/// </summary>
		/// <value>Always returns <c>false</c>.</value>
		public override bool HasFontChange
		{
			get
			{
				return false; 
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this indicator is active.
		/// </summary>
		public bool IsActive
		{
			get
			{
				return this.isActive;
			}
			set
			{
				this.isActive = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this indicator is dependent on another indicator (which causes its text to change if the other indicator is edited).
		/// </summary>
		public bool IsDependent
		{
			get
			{
				return this.isDependent;
			}
			set
			{
				this.isDependent = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this indicator is editable.
		/// </summary>
		public bool IsEditable
		{
			get
			{
				return this.isEditable;
			}
			set
			{
				this.isEditable = value;
			}
		}
		
	}

}
