using SkiaSharp;

namespace syrarix.UI.Core
{
	public static class ColorThemes
	{
		// Builds a dark variant from the app's standard dark palette.
		public static Theme CreateDarkTheme()
		{
			return new Theme
			{
				Primary = new SKColor(55, 55, 55),
				Secondary = new SKColor(82, 82, 82),
				Icon = new SKColor(200, 200, 200),
				Text = new SKColor(220, 220, 220),
				IsDarkMode = true
			};
		}

		// Builds the light variant from the app's standard light palette.
		public static Theme CreateLightTheme()
		{
			return new Theme
			{
				Primary = new SKColor(255, 255, 255),
				Secondary = new SKColor(215, 215, 215),
				Icon = new SKColor(80, 80, 80),
				Text = new SKColor(40, 40, 40),
				IsDarkMode = false
			};
		}

		/// <summary>
		/// Installs a freshly built theme each call, so edits to a previous instance do not carry
		/// over.
		/// </summary>
		public static void SetDarkTheme()
		{
			StyleManager.SetTheme(CreateDarkTheme());
		}

		public static void SetLightTheme()
		{
			StyleManager.SetTheme(CreateLightTheme());
		}
	}
}
