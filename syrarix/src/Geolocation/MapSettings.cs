/*
 * Holds map placement settings, kept as bindings with ranges: coordinate system, map type, origin
 * offset in meters, opacity, UTM zone and hemisphere. Zone, hemisphere and local-coordinate
 * changes update the shared map tile conduit and redraw the active document; opacity changes only
 * redraw. SetLocationFromCoordinates turns a longitude and latitude into a UTM zone and origin
 * offset. SetProjectedCoordinateReferenceSystem switches to a projected EPSG system with a zero
 * origin.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Utils;

namespace syrarix.Geolocation;

public class MapSettings
{
    public CoordinateSystem CoordinateSystem { get; set; }
    public MapType MapType { get; set; }
    /// <summary>
    /// Set only when switching to a projected system; set to null again whenever UTM is chosen.
    /// </summary>
    public int? ProjectionEpsgCode { get; private set; }

    /// <summary>
    /// The origin bindings have no change handler here, so writing OriginPoint does not update the
    /// conduit on its own.
    /// </summary>
    public syrarix.Core.Geometry.Vector3d OriginPoint
    {
        get => new(OriginX.CurrentValue, OriginY.CurrentValue, OriginZ.CurrentValue);
        set
        {
            OriginX.CurrentValue = value.X;
            OriginY.CurrentValue = value.Y;
            OriginZ.CurrentValue = value.Z;
        }
    }

    public NumericalBinding OriginX { get; private set; }
    public NumericalBinding OriginY { get; private set; }
    public NumericalBinding OriginZ { get; private set; }

    public NumericalBinding Opacity { get; private set; }
    public BooleanBinding LocalCoordinatesEnabled { get; private set; }

    public NumericalBinding UtmZone { get; private set; }
    public BooleanBinding IsNorthernHemisphere { get; private set; }

    public string ApiKey => Constants.ApiKey;

    public MapSettings()
    {
        // Range of plus or minus 100,000 km, stepping by 100 m.
        OriginX = new NumericalBinding
        {
            MinValue = -100000000,
            MaxValue = 100000000,
            CurrentValue = 0,
            Increment = 100,
            Unit = Unit.Meter
        };

        OriginY = new NumericalBinding
        {
            MinValue = -100000000,
            MaxValue = 100000000,
            CurrentValue = 0,
            Increment = 100,
            Unit = Unit.Meter
        };

        // Height stays within plus or minus 10 km.
        OriginZ = new NumericalBinding
        {
            MinValue = -10000,
            MaxValue = 10000,
            CurrentValue = 0,
            Increment = 1,
            Unit = Unit.Meter
        };

        Opacity = new NumericalBinding
        {
            MinValue = 1,
            MaxValue = 100,
            CurrentValue = 75,
            Increment = 1,
            Unit = Unit.Percent,
        };

        // Covers UTM zones 1 to 60.
        UtmZone = new NumericalBinding
        {
            MinValue = 1,
            MaxValue = 60,
            CurrentValue = 32,
            Increment = 1,
            Unit = Unit.None
        };

        IsNorthernHemisphere = new BooleanBinding
        {
            Active = true
        };

        CoordinateSystem = CoordinateSystem.UTM;
        MapType = MapType.Roads;
        LocalCoordinatesEnabled = new BooleanBinding { Active = false };

        // Opacity only redraws, while the other three also refresh the conduit.
        Opacity.PropertyChanged += PropertyChangedWithoutReset;
        UtmZone.PropertyChanged += PropertyChanged;
        IsNorthernHemisphere.PropertyChanged += PropertyChanged;
        LocalCoordinatesEnabled.PropertyChanged += PropertyChanged;
    }

    public void SetLocationFromCoordinates(double longitude, double latitude)
    {
        int zone = CoordinateReferenceSystemCatalog.CalculateUtmZone(latitude, longitude);
        // The equator counts as northern.
        bool isNorth = latitude >= 0;

        var transformer = new syrarix.Core.Geolocation.CoordinateTransformer();
        transformer.UpdateUtmSettings(zone, isNorth);

        // Input X is longitude and Y is latitude.
        var worldCoords = transformer.WorldToProjected(new syrarix.Core.Geometry.Vector3d(longitude, latitude, 0));
        // No change when already in UTM with no EPSG, the same zone and hemisphere, and an origin
        // within 1 cm of the computed point.
        if (CoordinateSystem == CoordinateSystem.UTM
            && ProjectionEpsgCode is null
            && (int)UtmZone.CurrentValue == zone
            && IsNorthernHemisphere.Active == isNorth
            && Math.Abs(OriginPoint.X - worldCoords.X) < 0.01
            && Math.Abs(OriginPoint.Y - worldCoords.Y) < 0.01)
            return;

        CoordinateSystem = CoordinateSystem.UTM;
        ProjectionEpsgCode = null;

        // Update settings to make this exact zone the active one
        UtmZone.CurrentValue = zone;
        IsNorthernHemisphere.Active = isNorth;

        // Force re-calculation of the offset by syncing the conduit
        var conduit = SyrarixData.MapTileViewerConduit;
        // The conduit transformer's origin is reset to zero before the new offset is assigned.
        var conduitTransformer = conduit?.GetCoordinateTransformer();
        if (conduitTransformer is not null)
        {
            conduitTransformer.UpdateUtmSettings(zone, isNorth);
            conduitTransformer.OriginPoint = new syrarix.Core.Geometry.Vector3d(0, 0, 0); // Reset to force absolute calculation
        }

        // Update the offset to the freshly calculated location
        OriginPoint = worldCoords;

        conduit?.Update();
    }

    public void SetProjectedCoordinateReferenceSystem(CoordinateReferenceSystemInfo? projection)
    {
        if (projection is null || !projection.IsProjected)
            return;

        CoordinateSystem = CoordinateSystem.Projected;
        ProjectionEpsgCode = projection.EpsgCode;
        // Projected mode starts from a zero origin, and the conduit's origin and north rotation
        // are reset to match.
        OriginPoint = new syrarix.Core.Geometry.Vector3d(0, 0, 0);

        var conduit = SyrarixData.MapTileViewerConduit;
        var conduitTransformer = conduit?.GetCoordinateTransformer();
        if (conduitTransformer is not null)
        {
            conduitTransformer.UpdateCoordinateReferenceSystem(projection);
            conduitTransformer.OriginPoint = new syrarix.Core.Geometry.Vector3d(0, 0, 0);
            conduitTransformer.ProjectNorthDegrees = 0;
        }

        conduit?.Update();

        Rhino.RhinoDoc.ActiveDoc?.RedrawFast();
    }

    private void PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var conduit = SyrarixData.MapTileViewerConduit;

        // Editing the zone or hemisphere forces UTM and drops any EPSG projection; other senders
        // only refresh and redraw.
        if (sender == UtmZone || sender == IsNorthernHemisphere)
        {
            CoordinateSystem = CoordinateSystem.UTM;
            ProjectionEpsgCode = null;
            var t = conduit?.GetCoordinateTransformer();
            t?.UpdateUtmSettings(
                (int)UtmZone.CurrentValue,
                IsNorthernHemisphere.Active
            );
        }

        conduit?.Update();

        Rhino.RhinoDoc.ActiveDoc?.RedrawFast();
    }

    private void PropertyChangedWithoutReset(object? sender, PropertyChangedEventArgs e)
    {
        Rhino.RhinoDoc.ActiveDoc?.RedrawFast();
    }
}
