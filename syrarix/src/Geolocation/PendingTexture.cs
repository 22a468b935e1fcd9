namespace syrarix.Geolocation;

/// <summary>
/// A flattened background bitmap waiting for the next compositor frame to become a
/// texture. Hand-off object between the live TiledMapStitcher task and the
/// CelestialCompass presentation.
/// </summary>
internal struct PendingTexture
{
    /// <summary>
    /// Width and Height describe how Pixels is laid out, so all three must be set together and must
    /// travel together.
    /// </summary>
    public byte[] Pixels;
    public int Width;
    public int Height;
}
