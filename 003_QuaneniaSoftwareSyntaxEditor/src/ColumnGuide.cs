using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a column guide within an <see cref="EditorView"/>.
	/// </summary>
	public class ColumnGuide {

		private Color color;
		private DashStyle dashStyle;
		private int value;
		private ColumnGuideValueType valueType;

		/// <summary>
		/// Initializes a new instance of the <see cref="ColumnGuide"/> class.
		/// </summary>
		public ColumnGuide() : this(ColumnGuideValueType.Column, 80, SystemColors.ControlDark, DashStyle.Solid) {}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ColumnGuide"/> class.
		/// </summary>
		/// <param name="valueType">The type of value.</param>
		/// <param name="value">The value of the column guide, 0-based.</param>
		/// <param name="color">The color of the column guide.</param>
		public ColumnGuide(ColumnGuideValueType valueType, int value, Color color) : this(valueType, value, color, DashStyle.Solid) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="ColumnGuide"/> class.
		/// </summary>
		/// <param name="valueType">The type of value.</param>
		/// <param name="value">The value of the column guide, 0-based.</param>
		/// <param name="color">The color of the column guide.</param>
		/// <param name="dashStyle">A <see cref="DashStyle"/>.</param>
		public ColumnGuide(ColumnGuideValueType valueType, int value, Color color, DashStyle dashStyle) {
			this.valueType = valueType;
			this.value = value;
			this.color = color;
			this.dashStyle = dashStyle;
		}
		
		/// <summary>
		/// Gets or sets the color of the column guide.
		/// </summary>
		public Color Color {
			get { return this.color; }
			set { this.color = value; }
		}

		/// <summary>
		/// Resets the color to its default value.
		/// </summary>
		public virtual void ResetColor() {
			// The default color is a system color, so the DefaultValue attribute cannot express
			// it; ResetColor and ShouldSerializeColor cover it for the designer.
			this.Color = SystemColors.ControlDark;
		}

		/// <summary>
		/// Determines whether the <see cref="Color"/> property has changed from its default value and needs to be serialized.
		/// </summary>
		public virtual bool ShouldSerializeColor() {
			// Only a color other than ControlDark is serialized.
			return (this.Color != SystemColors.ControlDark);
		}

		/// <summary>
		/// Gets or sets the dash style of the column guide.
		/// </summary>
		[CategoryAttribute("Appearance"), DescriptionAttribute("The dash style of the column guide.")]
		[DefaultValue(DashStyle.Solid)]
		public DashStyle DashStyle {
			get { return this.dashStyle; }
			set { this.dashStyle = value; }
		}

		/// <summary>
		/// Gets or sets the value of the column guide, 0-based.
		/// </summary>
		[CategoryAttribute("Appearance"), DescriptionAttribute("The value of the column guide.")]
		[DefaultValue(80)]
		public int Value {
			get { return this.value; }
			// No range check is made; how the value is read depends on ValueType.
			set { this.value = value; }
		}

		/// <summary>
		/// Gets or sets the <see cref="ColumnGuideValueType"/> that specifies the type of value.
		/// </summary>
		[CategoryAttribute("Appearance"), DescriptionAttribute("The ColumnGuideValueType that specifies the type of value.")]
		[DefaultValue(ColumnGuideValueType.Column)]
		public ColumnGuideValueType ValueType {
			get { return this.valueType; }
			set { this.valueType = value; }
		}

	}
}
