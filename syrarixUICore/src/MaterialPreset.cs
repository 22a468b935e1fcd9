/*
 * Holds one material's solar, runoff and daylight properties, with a display color that is parsed
 * lazily from HexColor and cached.
 */
using System;

namespace syrarix.UI.Core
{
	public class MaterialPreset
	{
		public string Name { get; set; }
		public double Albedo { get; set; }
		public string HexColor { get; set; }
		public double RunoffCoefficient { get; set; } = 0.5;
		public double Reflectivity { get; set; } = 0.5;
		public double Opacity { get; set; } = 1.0;
		public double VisibleTransmittance { get; set; }
		public DaylightOpticalModel DaylightModel { get; set; }

		/// <summary>
		/// Thin glass always uses automatic reflectance, and opaque materials use it only when they
		/// transmit some visible light.
		/// </summary>
		public bool UsesAutomaticReflectance =>
			DaylightModel == DaylightOpticalModel.ThinGlass
			|| (DaylightModel == DaylightOpticalModel.Opaque && VisibleTransmittance > 0);

		public static double ThinGlassNormalReflectance(double normalTransmittance)
		{
			// Transmittance is clamped to 0..1, and x is capped at 1. At tau 0, x is 0, so the
			// result is just the leading constant, about 0.0426.
			double tau = Math.Clamp(normalTransmittance, 0d, 1d);
			double x = Math.Min(1d, 2 * tau / (0.9166530660489797d + Math.Sqrt(0.8402528434969951d + 0.007252223883497205d * tau * tau)));
			return .042579994960947345d * (1d + .9148400100781053d * x * x) / (1d - .0018130559708743014d * x * x);
		}

		public string DaylightDescription => DaylightModel switch
		{
			DaylightOpticalModel.DiffuseTransmitter =>
				"Ideal diffuse glazing: transmitted light is scattered. Reflection plus transmission cannot exceed 100%. Adjust the generic defaults to your glazing data.",
			DaylightOpticalModel.ThinGlass =>
				"Generic glazing defaults. Visible transmission applies to one modeled surface representing the pane or complete glazing unit. Reflection is angle-dependent; the visible reflectance control applies only to opaque and diffuse materials. Adjust transmission to your product data.",
			_ => "Visible optical properties are independent of solar albedo and solar opacity."
		};

		public double EvaporativeFraction { get; set; }
		public string Thumbnail { get; set; }

		System.Drawing.Color? _color;
		/// <summary>
		/// Parsed from HexColor on first read and then cached. Assigning HexColor directly
		/// afterwards does not change Color; ApplyHexColor and ApplyColor update both.
		/// </summary>
		public System.Drawing.Color Color => _color ?? (_color = System.Drawing.ColorTranslator.FromHtml(HexColor)).Value;

		public void SetAlbedo(double value)
		{
			value = Math.Clamp(value, 0, 1);
			Albedo = value;
		}

		public void ApplyHexColor(string hex)
		{
			if (string.IsNullOrWhiteSpace(hex)) return;
			// Accepts hex without the leading '#'. The cache is set before HexColor, so a parse
			// failure leaves both unchanged.
			if (hex[0] != '#') hex = "#" + hex;
			try
			{
				_color = System.Drawing.ColorTranslator.FromHtml(hex);
				HexColor = hex;
			}
			catch (Exception)
			{
				// Ignore malformed color strings; UI can validate beforehand if desired.
			}
		}

		public void ApplyColor(System.Drawing.Color color)
		{
			// Rebuilding the color from its components drops any named-color identity, so ToHtml
			// writes a hex string rather than a color name; alpha is not written.
			_color = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
			HexColor = System.Drawing.ColorTranslator.ToHtml(_color.Value);
		}

		public string CustomName { get; set; }
		public string DisplayName => CustomName ?? Name;
		public bool IsCustom => AssetPresetCache.IsCustomMaterialId(Name);
	}
}
