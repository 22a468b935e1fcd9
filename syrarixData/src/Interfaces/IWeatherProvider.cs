/*
 * Declares an hourly weather source with a change event.
 */
using System;

namespace syrarix.Data.Interfaces
{
    public interface IWeatherProvider
    {
        HourlyWeatherData[] GetHourlyData();
        event Action WeatherDataChanged;
    }
}
