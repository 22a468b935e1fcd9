namespace syrarix.UI.Core
{	
	/// <summary>
    /// Represents a tree crown model, describing its structural characteristics used for canopy wind resistance.
    /// </summary>
	public class TreePreset
	{
		public string Name { get; set; }
		public string CrownStyle { get; set; }
		public double Height { get; set; }
		public double CrownWidth { get; set; }
		public double Bulge { get; set; }
		public double Lift { get; set; }
		public double Porosity { get; set; }
		public string Thumbnail { get; set; }
	}
}
