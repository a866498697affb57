// Stands in for the suite's QuaneniaSoftware.Windows.Themes.ThemeManager: holds the registered theme definitions
// and, when CurrentTheme names one, generates its resources (every AssetResourceKeys key, from the definition's
// ColorPalette) into the application's resources, replacing those of the theme before.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace QuaneniaSoftware.Windows.Themes
{
	public static class ThemeManager
	{
		static readonly Dictionary<string, ThemeDefinition> _definitions = new (StringComparer.OrdinalIgnoreCase);
		static ResourceDictionary _applied;
		static string _currentTheme;

		/// <summary>When false, controls keep the operating system's look and no theme resources are generated.</summary>
		public static bool AreNativeThemesEnabled { get; set; }

		public static void RegisterThemeDefinition (ThemeDefinition definition)
		{
			if (definition == null) throw new ArgumentNullException (nameof (definition));
			_definitions[definition.Name] = definition;
		}

		/// <summary>The name of a registered definition; setting it applies that theme.</summary>
		public static string CurrentTheme
		{
			get => _currentTheme;
			set
			{
				if (value != null && !_definitions.ContainsKey (value))
					throw new ArgumentException ("No theme definition is registered under the name '" + value + "'.", nameof (value));
				_currentTheme = value;
				Apply ();
			}
		}

		static void Apply ()
		{
			var resources = Application.Current?.Resources;
			if (resources == null) return;

			if (_applied != null) resources.MergedDictionaries.Remove (_applied);
			_applied = null;
			if (_currentTheme == null || !AreNativeThemesEnabled) return;

			_applied = CreateResources (_definitions[_currentTheme]);
			resources.MergedDictionaries.Add (_applied);
		}

		static ResourceDictionary CreateResources (ThemeDefinition definition)
		{
			var palette = new ColorPalette (definition);
			var dictionary = new ResourceDictionary ();
			foreach (var key in AssetResourceKeys.All)
			{
				string name = (string) key.ResourceId;
				if (name.EndsWith ("BrushKey"))
				{
					var brush = new SolidColorBrush (GetColor (name, definition, palette));
					brush.Freeze ();
					dictionary[key] = brush;
				}
				else if (name.EndsWith ("ThicknessKey"))
					dictionary[key] = name.Contains ("Padding") ? new Thickness (8, 3, 8, 3) : new Thickness (1);
				else if (name.EndsWith ("CornerRadiusKey"))
					dictionary[key] = new CornerRadius (name.StartsWith ("ToolTip") ? definition.PopupCornerRadius : definition.ButtonCornerRadius);
			}
			return dictionary;
		}

		/// <summary>Gray levels run from 0 (background) to 10 (text); see ColorPalette.</summary>
		static Color GetColor (string name, ThemeDefinition definition, ColorPalette palette)
		{
			if (name.Contains ("Foreground"))
			{
				if (name.StartsWith ("Hyperlink")) return palette.Accent;
				return name.Contains ("Disabled") ? palette.Gray (5) : palette.Gray (10);
			}
			if (name.Contains ("Selected") && name.Contains ("Background"))
				return Color.FromArgb ((byte) (name.Contains ("Focused") ? 0x70 : 0x40), palette.Accent.R, palette.Accent.G, palette.Accent.B);

			double level = Level (name);
			if (name.Contains ("Border"))
			{
				var contrast = name.StartsWith ("Button") ? definition.ButtonBorderContrastKind
					: name.StartsWith ("Container") ? definition.ContainerBorderContrastKind
					: name.StartsWith ("ListItem") ? definition.ListItemBorderContrastKind
					: name.StartsWith ("Menu") || name.StartsWith ("ToolTip") ? definition.PopupBorderContrastKind
					: BorderContrastKind.Medium;
				level += contrast switch { BorderContrastKind.Low => 1, BorderContrastKind.High => 3, BorderContrastKind.Maximum => 10, _ => 2 };
				if (definition.RequireDarkerBorders) level += 1;
			}
			return palette.Gray (level);
		}

		static double Level (string name) =>
			name.Contains ("Lowest") ? 0 :
			name.Contains ("Lower") ? 0.5 :
			name.Contains ("MidLow") ? 1.5 :
			name.Contains ("MidHigh") ? 2.5 :
			name.Contains ("Higher") ? 3.5 :
			name.Contains ("Low") ? 1 :
			name.Contains ("Mid") ? 2 :
			name.Contains ("High") ? 3 :
			name.Contains ("Hover") ? 1 :
			name.Contains ("Alternate") ? 0.3 :
			name.StartsWith ("Button") || name.StartsWith ("ScrollBar") || name.StartsWith ("SliderThumb") ? 1 :
			name.StartsWith ("ToolTip") || name.StartsWith ("MenuPopup") ? 0.5 :
			0;
	}
}
