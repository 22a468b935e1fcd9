/*
 * Rebuilds a selector at a point picked in a viewport, using a raycast scene built from the
 * document when the context is created. ReconstructSelector asks the scene to resolve an anchor. A
 * scene-derived vertical range is tried only when that anchor came from a viewport match. The
 * range is searched inside the selector's footprint, stretched vertically over the padded scene
 * bounds. In every other case the selector keeps its own vertical bounds. The context owns the
 * scene and releases it on Dispose.
 */
using System;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Point = System.Drawing.Point;

namespace syrarix;

internal sealed class SyrarixSelectorPlacementContext : IDisposable
{
    private const double SceneVerticalPaddingFactor = 0.05;

    private readonly double _tolerance;
    private readonly ViewportOptixRaycastScene _raycastScene;

    internal SyrarixSelectorPlacementContext(RhinoDoc doc)
    {
        // Without a document this fixed fallback tolerance is used, and it only feeds the minimum
        // vertical padding below.
        _tolerance = doc?.ModelAbsoluteTolerance ?? 2.3283064365386963E-10;
        _raycastScene = ViewportOptixRaycastScene.CreatePlacementScene(doc);
    }

    internal void ReconstructSelector(SyrarixSelector selector, RhinoViewport viewport, Point? windowPoint, Point3d fallbackPoint, DrawEventArgs drawArgs = null)
    {
        if (selector == null)
            return;

        var resolvedAnchor = _raycastScene.ResolvePoint(viewport, windowPoint, fallbackPoint, out bool usedViewportMatch);
        // The scene range is only attempted for a hit matched in the viewport; a fallback anchor
        // goes straight to the overload that keeps the selector's bounds.
        if (usedViewportMatch && TryGetVerticalRange(selector, resolvedAnchor, out var verticalRange))
        {
            selector.ReconstructAt(resolvedAnchor, verticalRange, drawArgs);
            return;
        }

        // Preserve the selector's explicit vertical bounds when we could not derive a safe
        // scene-driven range for the device-space hit point.
        selector.ReconstructAt(resolvedAnchor, drawArgs);
    }

    public void Dispose()
        => _raycastScene?.Dispose();

    private bool TryGetVerticalRange(SyrarixSelector selector, Point3d anchor, out Interval verticalRange)
    {
        verticalRange = Interval.Unset;

        var sceneBounds = _raycastScene.SceneBounds;
        if (!sceneBounds.IsValid)
            return false;

        // Padding is five percent of the scene's height, with ten tolerances as a floor, so a flat
        // scene still gets a non-zero band; a scene 40 units tall gets 2 units above and below.
        var paddingZ = Math.Max(
            sceneBounds.Diagonal.Z * SceneVerticalPaddingFactor,
            _tolerance * 10.0);
        var footprint = selector.GetPlacementFootprintBoundingBox(
            anchor,
            sceneBounds.Min.Z - paddingZ,
            sceneBounds.Max.Z + paddingZ);

        return _raycastScene.TryComputeVerticalRange(footprint, out verticalRange);
    }
}
