namespace syrarix
{
    /// <summary>
    /// Sky condition of the sunlight energy model, by the index the sky list stores in
    /// SunlightManager.SkyCondition: sunny, overcast, cloudy, or historical weather.
    /// </summary>
    internal enum SkyStatus
    {
        CrystalClear = 0,
        Overcast = 1,
        Holistic = 2,
        AsPerWeather = 3,
    }
}
