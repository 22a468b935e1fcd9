/*
 * Holds one day's weather summary as a mutable value type: temperature and wind-speed minimum,
 * maximum and average, precipitation, and the predominant wind direction.
 */
using System;

namespace syrarix.Data
{
    public struct DailyWeather
    {
        public DateTime Date;
        public double MinTemp;
        public double MaxTemp;
        public double AvgTemp;
        public double Precipitation;
        public double MinWindSpeed;
        public double MaxWindSpeed;
        public double AvgWindSpeed;
        public double PredominantWindDirection;
    }
}
