/*
 * Holds mutable wind-rose data: sectors with direction, frequency and mean speed, plus a sector
 * count and a calm frequency.
 */
namespace syrarix.Data
{
    public class WindRoseSector
    {
        public float DirectionCenter; // Degrees (0-360)
        public float Frequency;       // Fraction (0-1)
        public float MeanSpeed;       // m/s
    }

    public class WindRoseData
    {
        public WindRoseSector[] Sectors;
        /// <summary>
        /// Nothing keeps this count in step with Sectors.Length.
        /// </summary>
        public int NumSectors;
        public float CalmFrequency;
    }
}
