using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using syrarix.Core.Geometry;

namespace syrarix.Core.Geolocation;

/// <summary>
/// Converts between the three frames the importers and the map use:
/// <list type="bullet">
/// <item>world: WGS84 geographic, X = longitude, Y = latitude (degrees), Z = height in metres;</item>
/// <item>projected: the active projected CRS (a WGS84 UTM zone by default), X/Y in metres;</item>
/// <item>model: projected metres less <see cref="OriginPoint"/>, turned by
/// <see cref="ProjectNorthDegrees"/> the way sun vectors are (<see cref="Helpers.ApplyProjectNorthRotation(Vector3d, double)"/>).</item>
/// </list>
/// Callers scale model metres to document units themselves.
/// </summary>
public class CoordinateTransformer
{
    private static readonly CoordinateTransformationFactory TransformationFactory = new();
    private static readonly CoordinateSystemFactory SystemFactory = new();

    private MathTransform _toProjected = null!;
    private MathTransform _toWorld = null!;

    /// <summary>Projected position (metres) of the model origin.</summary>
    public Vector3d OriginPoint { get; set; } = Vector3d.Zero;

    /// <summary>Compass angle of project north, in degrees clockwise from true north.</summary>
    public double ProjectNorthDegrees { get; set; }

    /// <summary>Metres per linear unit of the projected CRS (1 for metre systems, 0.3048006… for US survey feet).</summary>
    public double ProjectedUnitMetersPerUnit { get; private set; } = 1.0;

    /// <summary>Starts on WGS84 / UTM zone 31N until a zone or CRS is set.</summary>
    public CoordinateTransformer()
    {
        UpdateUtmSettings(31, true);
    }

    public void UpdateUtmSettings(int zone, bool isNorthernHemisphere)
    {
        SetProjection(ProjectedCoordinateSystem.WGS84_UTM(Math.Clamp(zone, 1, 60), isNorthernHemisphere));
    }

    /// <summary>Switches to a projected CRS given by its WKT; geographic or unreadable systems throw.</summary>
    public void UpdateCoordinateReferenceSystem(CoordinateReferenceSystemInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (SystemFactory.CreateFromWkt(info.Wkt) is not ProjectedCoordinateSystem projected)
            throw new ArgumentException($"EPSG:{info.EpsgCode} is not a projected coordinate system.", nameof(info));
        SetProjection(projected);
    }

    private void SetProjection(ProjectedCoordinateSystem projected)
    {
        var transform = TransformationFactory.CreateFromCoordinateSystems(GeographicCoordinateSystem.WGS84, projected);
        _toProjected = transform.MathTransform;
        _toWorld = transform.MathTransform.Inverse();
        ProjectedUnitMetersPerUnit = projected.LinearUnit.MetersPerUnit;
    }

    /// <summary>Longitude/latitude to projected metres; Z passes through.</summary>
    public Vector3d WorldToProjected(Vector3d world)
    {
        var (x, y) = _toProjected.Transform(world.X, world.Y);
        return new Vector3d(x * ProjectedUnitMetersPerUnit, y * ProjectedUnitMetersPerUnit, world.Z);
    }

    /// <summary>Projected metres to longitude/latitude; Z passes through.</summary>
    public Vector3d ProjectedToWorld(Vector3d projected)
    {
        var (lon, lat) = _toWorld.Transform(projected.X / ProjectedUnitMetersPerUnit, projected.Y / ProjectedUnitMetersPerUnit);
        return new Vector3d(lon, lat, projected.Z);
    }

    public Vector3d WorldToModel(Vector3d world)
    {
        var projected = WorldToProjected(world);
        var local = new Vector3d(projected.X - OriginPoint.X, projected.Y - OriginPoint.Y, projected.Z - OriginPoint.Z);
        return Core.Helpers.ApplyProjectNorthRotation(local, ProjectNorthDegrees);
    }

    public Vector3d ModelToWorld(Vector3d model)
    {
        var local = Core.Helpers.RemoveProjectNorthRotation(model, ProjectNorthDegrees);
        return ProjectedToWorld(new Vector3d(local.X + OriginPoint.X, local.Y + OriginPoint.Y, local.Z + OriginPoint.Z));
    }

    /// <summary>Model position (metres) of a longitude/latitude on the ground plane.</summary>
    public static Vector3d GeographicToUtm(double longitude, double latitude, CoordinateTransformer transformer)
    {
        return transformer.WorldToModel(new Vector3d(longitude, latitude, 0));
    }
}
