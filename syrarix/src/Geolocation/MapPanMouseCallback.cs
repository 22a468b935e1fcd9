using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using syrarix.Data;
using syrarix.Utils;
using System;
using syrarix.Core.Geolocation;

namespace syrarix.Geolocation;

/// <summary>
/// Drag-pans the map origin on the Z=0 plane, previewing through the tile conduit while moving and
/// committing to MapSettings only on mouse up.
/// </summary>
public class MapPanMouseCallback : MouseCallback
{
    private bool _isPanning = false;
    private Point3d _lastWorldPoint = Point3d.Unset;

    public MapPanMouseCallback()
    {
    }

    /// <summary>
    /// Factor from document units to meters, so a drag measured in model space moves the origin in
    /// meters.
    /// </summary>
    private static double GetDocToMetersScale(MouseCallbackEventArgs e)
    {
        return ExtensionMethods.ConvertDocumentUnitsToMetersOrDefault(1.0, e.View?.Document);
    }

    /// <summary>
    /// Returns Point3d.Unset when the pick ray is near-parallel to the ground or hits it behind a
    /// perspective camera; callers treat Unset as "ignore this event".
    /// </summary>
    private Point3d GetWorldPoint(MouseCallbackEventArgs e)
    {
        RhinoViewport vp = e.View.ActiveViewport;

        // Create a screen point from the mouse position
        Point2d screenPt = new Point2d(e.ViewportPoint.X, e.ViewportPoint.Y);

        // Convert screen to world rendering ray
        Line worldLine = vp.ClientToWorld(screenPt);

        // Check for division by zero (ray parallel to XY plane)
        if (Math.Abs(worldLine.Direction.Z) < 1e-6)
            return Point3d.Unset;

        // Intersect with Z=0 plane
        double t = -worldLine.From.Z / worldLine.Direction.Z;

        // Check if intersection is behind the camera
        if (t <= 0 && !vp.IsParallelProjection)
            return Point3d.Unset;

        // Return intersection point on Z=0 plane
        return worldLine.PointAt(t);
    }

    /// <summary>
    /// A press that misses the ground plane never starts a pan, so Rhino keeps its own view
    /// handling for it.
    /// </summary>
    protected override void OnMouseDown(MouseCallbackEventArgs e)
    {
        base.OnMouseDown(e);

        Point3d worldPt = GetWorldPoint(e);
        if (worldPt == Point3d.Unset)
            return;

        _isPanning = true;
        _lastWorldPoint = worldPt;
        e.Cancel = true; // Cancel to pan view
    }

    protected override void OnMouseMove(MouseCallbackEventArgs e)
    {
        base.OnMouseMove(e);

        if (!_isPanning)
            return;

        Point3d worldPt = GetWorldPoint(e);
        if (worldPt == Point3d.Unset)
            return;

        // To pan, we move the origin by the OPPOSITE direction of the drag
        // If dragging forward (away from camera) -> worldPt.Y decreases -> PreviewOrigin.Y increases
        Vector3d drag = (_lastWorldPoint - worldPt) * GetDocToMetersScale(e);

        Point3d newPreviewOrigin = SyrarixData.GlobalSettings.MapSettings.OriginPoint.ToRhinoPoint() + drag;

        // Update preview state for rubberband
        SyrarixData.MapTileViewerConduit.PreviewOrigin = newPreviewOrigin;
        SyrarixData.MapTileViewerConduit.UpdateDrag();

        // Redraw
        e.View.Redraw();

        e.Cancel = true; // Cancel to pan view
    }

    protected override void OnMouseUp(MouseCallbackEventArgs e)
    {
        base.OnMouseUp(e);

        if (!_isPanning)
            return;

        Point3d worldPt = GetWorldPoint(e);

        // To pan, we move the origin by the OPPOSITE direction of the drag
        Vector3d drag = Vector3d.Zero;
        if (worldPt != Point3d.Unset)
            drag = (_lastWorldPoint - worldPt) * GetDocToMetersScale(e);
        // Releasing off the ground plane ends the pan and commits the drag last previewed.
        else if (SyrarixData.MapTileViewerConduit.PreviewOrigin.IsValid)
            drag = SyrarixData.MapTileViewerConduit.PreviewOrigin - SyrarixData.GlobalSettings.MapSettings.OriginPoint.ToRhinoPoint();

        // Tiny drags, such as a plain click, leave the origin and the project location untouched.
        if (!drag.IsTiny())
        {
            // This is the live settings object, not a copy, so the edits below change the
            // committed origin directly.
            var newOrigin = SyrarixData.GlobalSettings.MapSettings;
            newOrigin.OriginX.CurrentValue += drag.X;
            newOrigin.OriginY.CurrentValue += drag.Y;
            newOrigin.OriginZ.CurrentValue += drag.Z;

            SyncProjectLocationToMapOrigin(newOrigin);
        }

        // Clear preview and finish drag
        SyrarixData.MapTileViewerConduit.PreviewOrigin = Point3d.Unset;
        SyrarixData.MapTileViewerConduit.UpdateDrag();

        _isPanning = false;
        _lastWorldPoint = Point3d.Unset;

        e.View.Redraw();
    }

    /// <summary>
    /// Only UTM origins are turned back into a geographic location; projected systems and a missing
    /// LocTime leave the project location as it is.
    /// </summary>
    private static void SyncProjectLocationToMapOrigin(MapSettings mapSettings)
    {
        if (mapSettings.CoordinateSystem != CoordinateSystem.UTM)
            return;

        var locTime = SyrarixData.GlobalSettings.LocTime;
        if (locTime == null) return;

        var transformer = new syrarix.Core.Geolocation.CoordinateTransformer();
        transformer.UpdateUtmSettings(
            (int)mapSettings.UtmZone.CurrentValue,
            mapSettings.IsNorthernHemisphere.Active
        );

        var worldCoords = transformer.ProjectedToWorld(mapSettings.OriginPoint);

        // World X corresponds to Latitude, World Y corresponds to Longitude
        locTime.SetLocation(worldCoords.Y, worldCoords.X, false);
    }
}
