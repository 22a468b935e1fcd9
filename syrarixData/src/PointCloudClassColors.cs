using System.Drawing;

namespace syrarix.Data
{
    /// <summary>
    /// ASPRS classification colors and names.
    /// </summary>
    public static class PointCloudClassColors
    {
        /// <summary>
        /// Default colors for ASPRS classification codes:
        /// https://desktop.arcgis.com/en/arcmap/latest/manage-data/las-dataset/lidar-point-classification.htm
        /// </summary>
        public static Color GetDefaultColor(int code)
        {
            // Codes 0 to 18 get their own colour; 19 to 63 share one reserved grey and 64 to 255
            // one user-defined purple. Anything negative or above 255 falls to the final gray, so
            // an out-of-range byte never throws.
            return code switch
            {
                0 => Color.FromArgb(140, 140, 140),   // Never classified (medium gray)
                1 => Color.FromArgb(190, 190, 190),  // Unassigned (light gray)
                2 => Color.FromArgb(154, 111, 70),   // Ground (brown)
                3 => Color.FromArgb(143, 205, 87),   // Low vegetation (light green)
                4 => Color.FromArgb(82, 170, 76),    // Medium vegetation (green)
                5 => Color.FromArgb(36, 122, 64),    // High vegetation (dark green)
                6 => Color.FromArgb(196, 89, 70),    // Building (red)
                7 => Color.FromArgb(210, 74, 158),  // Low point/noise (pink)
                8 => Color.FromArgb(78, 182, 196),  // Model key-point (cyan)
                9 => Color.FromArgb(58, 126, 210),   // Water (blue)
                10 => Color.FromArgb(112, 124, 135),  // Rail (gray)
                11 => Color.FromArgb(86, 86, 86),     // Road surface (dark gray)
                12 => Color.FromArgb(236, 202, 70),  // Overlap (yellow)
                13 => Color.FromArgb(214, 162, 55),  // Wire guard/shield (orange)
                14 => Color.FromArgb(234, 178, 62),  // Wire conductor/phase (orange)
                15 => Color.FromArgb(176, 132, 82), // Transmission tower (brown)
                16 => Color.FromArgb(222, 143, 68), // Wire connector (orange)
                17 => Color.FromArgb(124, 96, 176),  // Bridge deck (purple)
                18 => Color.FromArgb(62, 62, 68),     // High noise (dark gray)
                >= 19 and <= 63 => Color.FromArgb(118, 124, 132),  // Reserved (medium gray)
                >= 64 and <= 255 => Color.FromArgb(180, 104, 190),  // User defined (medium purple)
                _ => Color.FromArgb(160, 160, 160),  // Unknown (gray)
            };
        }

        /// <summary>
        /// ASPRS classification names:
        /// https://desktop.arcgis.com/en/arcmap/latest/manage-data/las-dataset/lidar-point-classification.htm
        /// (LAS 1.0-1.3).
        /// </summary>
        public static string GetClassificationName(int code)
        {
            // The ranges here match GetDefaultColor exactly, so a code's colour and name always
            // fall in the same bucket. Keep both switches in step when adding a class, or a legend
            // would pair a name with the wrong swatch.
            return code switch
            {
                0 => "Never classified",
                1 => "Unassigned",
                2 => "Ground",
                3 => "Low vegetation",
                4 => "Medium vegetation",
                5 => "High vegetation",
                6 => "Building",
                7 => "Low point/noise",
                8 => "Model key-point",
                9 => "Water",
                10 => "Rail",
                11 => "Road surface",
                12 => "Overlap",
                13 => "Wire guard/shield",
                14 => "Wire conductor/phase",
                15 => "Transmission tower",
                16 => "Wire connector",
                17 => "Bridge deck",
                18 => "High noise",
                >= 19 and <= 63 => "Reserved",
                >= 64 and <= 255 => "User defined",
                _ => "Unknown",
            };
        }
    }
}
