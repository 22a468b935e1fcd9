/*
 * Draws a Mercator world map with Skia, including country shapes, pins, curved arrows between
 * pins, and a pulsing loading indicator. Country outlines are parsed once from an embedded GeoJSON
 * resource into paths shared by every instance. Those paths are stored in longitude / Mercator-Y
 * units. Each draw pass maps them, and each pin, to pixels through one scale and offset computed
 * by GetMapTransform from the current viewport fields. The zoom methods only rewrite those four
 * viewport fields, call NeedsLayout and MarkDirty, and the next Measure and Draw read them. The
 * report style replaces the plain pins with ringed markers. Their text callouts are placed by
 * scoring every combination of candidate positions and drawing the lowest-scoring one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using SkiaSharp;
using Svg.Skia;

namespace syrarix.UI.Core.Controls;

/// <summary>
/// Renders a world map with a GeoJSON administrative boundary layer,
/// data pins, and a loading indicator.
/// </summary>
public class WorldMap : Control
{
	/// <summary>
	/// Manifest resource name read by EnsureGeoDataLoaded; if no resource of this name is embedded,
	/// the country array is set empty and no land is drawn.
	/// </summary>
	private const string GeoJsonResourceName = "syrarix.UI.Core.MapData.ne_50m_admin_0_countries.geojson";

	// Cached country paths loaded lazily from embedded GeoJSON
	private static SKPath[]? _countryPaths;
	/// <summary>
	/// Guards the one-time parse of _countryPaths. The cache is static, so every WorldMap instance
	/// shares the same parsed paths, stored in longitude / Mercator-Y space rather than pixels.
	/// </summary>
	private static readonly object _geoLock = new();

	// Mercator projection uses Y = ln(tan(π/4 + lat/2)) * (180/π) degrees
	// At ±85.051129° latitude, Mercator Y reaches ±180°, so clamp to the valid range.
	private const double MaxMercatorLat = 85.051129;

	// Visible viewport in Mercator coordinates (must span a proper rectangle).
	// Degenerate default rectangles cause infinite/invalid scale calculations.
	private float _viewMinLon = -180f;
	/// <summary>
	/// All four bounds are in the same units: longitude degrees for X and LatitudeToMercatorY
	/// output for Y, where the clamp latitude maps to about ±180. The default is therefore a 360 by
	/// 360 square.
	/// </summary>
	private float _viewMaxLon = 180f;
	private float _viewMinMercY = LatitudeToMercatorY(-MaxMercatorLat);
	private float _viewMaxMercY = LatitudeToMercatorY(MaxMercatorLat);

	private SKColor _backgroundColor = SKColors.Transparent;
	private SKColor _landFillColor = new(230, 230, 230);
	private SKColor _originCountryFillColor = new(196, 196, 196);
	private SKColor _outlineColor = new(180, 180, 180);
	private float _outlineWidth = 0.5f;

	public SKColor DefaultPinColor { get; set; } = SKColors.Red;
	public float DefaultPinSize { get; set; } = 6f;
	/// <summary>
	/// Arrows are drawn only when this is true and at least two pins exist.
	/// </summary>
	private bool _showArrows = true;

	public SKColor PinLabelColor { get; set; } = SKColors.Black;

	private SKColor _arrowColor = new(80, 80, 80);
	private float _arrowWidth = 2.0f;
	/// <summary>
	/// NaN means no left limit; CreateReportCallout clamps any other value into the drawable width.
	/// </summary>
	private float _reportCalloutMinX = float.NaN;

	// Data pins
	private readonly List<MapPin> _pins = [];

	// Loading state
	private bool _isLoading;
	/// <summary>
	/// Seconds or whatever unit UpdateAnimation receives, accumulated only while loading, and reset
	/// to zero each time loading starts; it drives the dot pulse phase.
	/// </summary>
	private float _loadingTime;
	private bool _highlightOriginCountry;
	private bool _useClimateAnalogReportStyle;
	public bool IsLoading
	{
		get => _isLoading;
		set
		{
			// Ignoring repeats keeps the control from registering twice with AnimationManager or
			// resetting the pulse mid-cycle.
			if (_isLoading == value) return;
			_isLoading = value;
			if (value)
			{
				_loadingTime = 0;
				AnimationManager.Register(this);
				NeedsAnimation?.Invoke();
			}
			else
			{
				AnimationManager.Unregister(this);
			}
			MarkDirty();
		}
	}

	/// <summary>
	/// While loading, returns true on every tick and marks the control dirty so frames keep coming
	/// even when the base class has nothing to animate.
	/// </summary>
	public override bool UpdateAnimation(float deltaTime)
	{
		var updated = base.UpdateAnimation(deltaTime);

		if (_isLoading)
		{
			_loadingTime += deltaTime;
			MarkDirty();
			return true;
		}

		return updated;
	}

	public SKColor BackgroundColor
	{
		get => _backgroundColor;
		set { if (_backgroundColor != value) { _backgroundColor = value; MarkDirty(); } }
	}

	public SKColor LandFillColor
	{
		get => _landFillColor;
		set { if (_landFillColor != value) { _landFillColor = value; MarkDirty(); } }
	}

	public bool HighlightOriginCountry
	{
		get => _highlightOriginCountry;
		set { if (_highlightOriginCountry != value) { _highlightOriginCountry = value; MarkDirty(); } }
	}

	public SKColor OriginCountryFillColor
	{
		get => _originCountryFillColor;
		set { if (_originCountryFillColor != value) { _originCountryFillColor = value; MarkDirty(); } }
	}

	public SKColor OutlineColor
	{
		get => _outlineColor;
		set { if (_outlineColor != value) { _outlineColor = value; MarkDirty(); } }
	}

	public float OutlineWidth
	{
		get => _outlineWidth;
		// Changes smaller than 0.001 are treated as no change and do not trigger a redraw.
		set { if (Math.Abs(_outlineWidth - value) > .001f) { _outlineWidth = value; MarkDirty(); } }
	}

	/// <summary>Default shape for auto-generated pins from col/row.</summary>
	public MapPinShape DefaultPinShape { get; set; }

	public bool ShowArrows
	{
		get => _showArrows;
		set { if (_showArrows != value) { _showArrows = value; MarkDirty(); } }
	}

	public SKColor ArrowColor
	{
		get => _arrowColor;
		set { if (_arrowColor != value) { _arrowColor = value; MarkDirty(); } }
	}

	public float ArrowWidth
	{
		get => _arrowWidth;
		set { if (Math.Abs(_arrowWidth - value) > .001f) { _arrowWidth = value; MarkDirty(); } }
	}

	/// <summary>
	/// Uses the first-pin origin style and text metrics from the native
	/// Climate Analogs report map.
	/// </summary>
	public bool UseClimateAnalogReportStyle
	{
		get => _useClimateAnalogReportStyle;
		set { if (_useClimateAnalogReportStyle != value) { _useClimateAnalogReportStyle = value; MarkDirty(); } }
	}

	/// <summary>
	/// Optional left edge, in the element's current coordinate space, for callouts
	/// that must stay outside an overlaid report panel.
	/// </summary>
	public float ReportCalloutMinX
	{
		get => _reportCalloutMinX;
		set
		{
			// NaN never compares equal, so NaN to NaN needs its own check. Otherwise, setting NaN
			// again would fall through the tolerance test and mark the control dirty. Switching
			// between NaN and a number does fail that test, so it always redraws.
			if (float.IsNaN(_reportCalloutMinX) && float.IsNaN(value))
				return;
			if (Math.Abs(_reportCalloutMinX - value) <= .001f)
				return;
			_reportCalloutMinX = value;
			MarkDirty();
		}
	}

	/// <summary>Sets the full list of pins, replacing previous pins.</summary>
	public void SetPins(IEnumerable<MapPin> pins)
	{
		// Pin order matters elsewhere. The first pin is the origin for highlighting and report
		// styling, and arrows join each pin to the next.
		_pins.Clear();
		_pins.AddRange(pins);
		MarkDirty();
	}

	/// <summary>Adds a single pin.</summary>
	public void AddPin(MapPin pin)
	{
		_pins.Add(pin);
		MarkDirty();
	}

	/// <summary>Removes all pins.</summary>
	public void ClearPins()
	{
		_pins.Clear();
		MarkDirty();
	}

	/// <summary>
	/// Sets the visible viewport to fit the provided geographic bounds.
	/// </summary>
	public void ZoomToBounds(double minLat, double maxLat, double minLon, double maxLon)
	{
		// Latitudes are clamped to the Mercator limit first. Beyond it, the tangent in
		// LatitudeToMercatorY grows without bound.
		minLat = Math.Max(-MaxMercatorLat, Math.Min(MaxMercatorLat, minLat));
		maxLat = Math.Max(-MaxMercatorLat, Math.Min(MaxMercatorLat, maxLat));

		// Ensure minimum zoom - if area is too small, pad it
		// This prevents excessive zoom for clusters of nearby pins
		var latRange = maxLat - minLat;
		var lonRange = maxLon - minLon;

		const double minLatRange = 1.0;  // Minimum ~111 km
		const double minLonRange = 1.0;  // Minimum ~111 km (at equator)

		// A span under one degree is widened by 5 degrees on each side, so a single pin yields
		// about a 10 degree window instead of a zero-height one.
		if (latRange < minLatRange)
		{
			minLat = Math.Max(-MaxMercatorLat, minLat - 5.0);
			maxLat = Math.Min(MaxMercatorLat, maxLat + 5.0);
		}
		if (lonRange < minLonRange)
		{
			minLon -= 5.0;
			maxLon += 5.0;
		}

		// Add padding around pins for better visibility
		var minMercY = LatitudeToMercatorY(minLat);
		var maxMercY = LatitudeToMercatorY(maxLat);
		var mercRange = maxMercY - minMercY;
		// Adding half the range on each side doubles the visible span. For latitudes 40 to 50,
		// Mercator Y is about 43.7 to 57.9, a range of 14.2, so the view becomes about 36.6 to
		// 65.0.
		var paddedHeight = mercRange * 0.5;  // 50% padding top and bottom

		// Longitude is padded the same way. For 0 to 10 degrees, the view becomes -5 to 15 before
		// the ±180 clamp.
		var lonPadding = (maxLon - minLon) * 0.5;  // 50% padding left and right

		var viewMinMerc = LatitudeToMercatorY(-MaxMercatorLat);
		var viewMaxMerc = LatitudeToMercatorY(MaxMercatorLat);
		_viewMinMercY = (float)Math.Max(viewMinMerc, minMercY - paddedHeight);
		_viewMaxMercY = (float)Math.Min(viewMaxMerc, maxMercY + paddedHeight);
		_viewMinLon = (float)Math.Max(-180.0, minLon - lonPadding);
		_viewMaxLon = (float)Math.Min(180.0, maxLon + lonPadding);
		// Measure derives the aspect ratio from the viewport, so a new viewport needs a new layout
		// pass as well as a redraw.
		NeedsLayout?.Invoke();
		MarkDirty();
	}

	/// <summary>
	/// Sets the viewport so all pins are visible with padding.
	/// </summary>
	/// <param name="zoomOutFactor">Factor to zoom out by (e.g. 1.5 = 150%, 2.0 = 200%). Default is 1.0.</param>
	public void ZoomToFitPins(double zoomOutFactor = 1.0)
	{
		// With no pins, the viewport is left as it is.
		if (_pins.Count == 0) return;

		var lomin = double.MaxValue;
		var lomax = double.MinValue;
		var lamin = double.MaxValue;
		var lamax = double.MinValue;

		foreach (var pin in _pins)
		{
			if (pin.Latitude < lamin) lamin = pin.Latitude;
			if (pin.Latitude > lamax) lamax = pin.Latitude;
			if (pin.Longitude < lomin) lomin = pin.Longitude;
			if (pin.Longitude > lomax) lomax = pin.Longitude;
		}

		// Only finite factors above 1 widen the box about its centre; 1, smaller values, NaN and
		// infinity leave it unchanged. For latitudes 10 to 20 with factor 2, the centre is 15 and
		// the half span is 10, giving 5 to 25.
		if (zoomOutFactor > 1.0 && !double.IsNaN(zoomOutFactor) && !double.IsInfinity(zoomOutFactor))
		{
			var centerLat = (lamin + lamax) / 2.0;
			var centerLon = (lomin + lomax) / 2.0;
			var halfLat = (lamax - lamin) * zoomOutFactor / 2.0;
			var halfLon = (lomax - lomin) * zoomOutFactor / 2.0;

			lamin = centerLat - halfLat;
			lamax = centerLat + halfLat;
			lomin = centerLon - halfLon;
			lomax = centerLon + halfLon;
		}

		// ZoomToBounds still adds its own 50% padding on top of the widened box.
		ZoomToBounds(lamin, lamax, lomin, lomax);
	}

	/// <summary>
	/// Sets the viewport so the extremes of the pins exactly occupy the
	/// native destination rect, preserving the map's lon-width/mercator-height
	/// ratio. The supplied drawSize and destination rect must come from the
	/// actual export canvas rather than a hardcoded UI height.
	/// </summary>
	public void ZoomToFitPinsInDrawRect(RectangleF targetRect, SizeF drawSize, double zoomOutFactor = 1.0) {
		// Sets the viewport so the pins' longitude and Mercator-Y extent, times the zoom factor,
		// fits centred in targetRect. The rest of drawSize is covered at the same scale.
		// Degenerate rects, sizes or an empty pin list leave the viewport untouched.
		if (_pins.Count == 0 || targetRect.Width <= 0 || targetRect.Height <= 0 || drawSize.Width <= 0 || drawSize.Height <= 0) return;

		var minLon = float.MaxValue;
		var maxLon = float.MinValue;
		var minMercY = float.MaxValue;
		var maxMercY = float.MinValue;

		foreach (var pin in _pins) {
			minLon = Math.Min(minLon, (float)pin.Longitude);
			maxLon = Math.Max(maxLon, (float)pin.Longitude);
			var mercY = LatitudeToMercatorY(pin.Latitude);
			minMercY = Math.Min(minMercY, mercY);
			maxMercY = Math.Max(maxMercY, mercY);
		}

		// A floor of one unit per axis prevents a divide-by-zero scale when all pins share a
		// longitude or latitude.
		var widthDegrees = Math.Max(1f, maxLon - minLon);
		var heightDegrees = Math.Max(1f, maxMercY - minMercY);
		var factor = (float)Math.Max(1.0, zoomOutFactor);
		// Pixels per degree is the smaller of the two fits, so the extent fits both ways. Example:
		// a 400 by 200 target with a 40 by 10 extent gives min(10, 20) = 10.
		var scale = Math.Min(targetRect.Width / (widthDegrees * factor), targetRect.Height / (heightDegrees * factor));
		if (scale <= 0 || float.IsNaN(scale) || float.IsInfinity(scale)) return;

		var mappedWidth = widthDegrees * scale;
		var mappedHeight = heightDegrees * scale;
		// The extent is centred in the target. In the example, the mapped size is 400 by 100, so
		// mappedX is the target left and mappedY is the target top plus 50.
		var mappedX = targetRect.Left + (targetRect.Width - mappedWidth) / 2f;
		var mappedY = targetRect.Top + (targetRect.Height - mappedHeight) / 2f;
		// The viewport spans the whole drawSize at this scale. When Draw later has drawW and drawH
		// equal to drawSize, GetMapTransform recovers exactly this scale with no centring offset.
		var viewWidthDegrees = drawSize.Width / scale;
		var viewHeightDegrees = drawSize.Height / scale;

		// The view's left edge sits mappedX pixels, converted to degrees, left of the westmost
		// pin, which places that pin at mappedX. The top edge works the same way from the
		// northmost pin.
		_viewMinLon = minLon - (mappedX / scale);
		_viewMaxLon = _viewMinLon + viewWidthDegrees;
		_viewMaxMercY = maxMercY + (mappedY / scale);
		_viewMinMercY = _viewMaxMercY - viewHeightDegrees;
		NeedsLayout?.Invoke();
		MarkDirty();
	}

	/// <summary>
	/// Resets the viewport to show the entire world.
	/// </summary>
	public void ResetZoom()
	{
		_viewMinLon = -180f;
		_viewMaxLon = 180f;
		_viewMinMercY = LatitudeToMercatorY(-MaxMercatorLat);
		_viewMaxMercY = LatitudeToMercatorY(MaxMercatorLat);
		NeedsLayout?.Invoke();
		MarkDirty();
	}

	/// <summary>
	/// Reports zero size when hidden or when the viewport is degenerate, so the panel reserves no
	/// space.
	/// </summary>
	public override void Measure(SizeF availableSize)
	{
		if (!Visible)
		{
			DesiredSize = SizeF.Empty;
			return;
		}

		// Maintain Mercator aspect ratio as closely as possible
		var lonRange = _viewMaxLon - _viewMinLon;
		var mercRange = _viewMaxMercY - _viewMinMercY;
		if (lonRange <= 0 || mercRange <= 0)
		{
			DesiredSize = SizeF.Empty;
			return;
		}

		var width = FixedWidth ?? availableSize.Width;
		var aspect = lonRange / mercRange;
		// Height follows the viewport's lon/Mercator ratio unless fixed. The full-world view has a
		// ratio of 1, so height equals width.
		var height = FixedHeight ?? (width / aspect);

		// If height exceeds available space, scale down
		if (height > availableSize.Height && availableSize.Height > 0)
		{
			// When too tall, the control shrinks to the available height and narrows to keep the
			// ratio. For 800 wide and 500 high available, the full world gives 500 by 500.
			height = availableSize.Height;
			width = height * aspect;
		}

		DesiredSize = new SizeF(width, height);
	}

	public override void Arrange(RectangleF finalRect)
	{
		if (!Visible)
		{
			return;
		}

		// No bounds-based clamping; view center and span are user-controlled
		Bounds = finalRect;
		// Only records the rectangle; the viewport is not adjusted to match the new bounds.
		MarkDirty();
	}

	public override void Draw(SKCanvas canvas)
	{
		if (!Visible || Bounds.Width <= 0 || Bounds.Height <= 0)
			return;

		// Drawing coordinates are relative to the control, inset by Padding. Bounds' position is
		// not added, so the caller's canvas is expected to be already translated.
		var drawX = Padding.Left;
		var drawY = Padding.Top;
		var drawW = Bounds.Width - Padding.Left - Padding.Right;
		var drawH = Bounds.Height - Padding.Top - Padding.Bottom;

		if (drawW <= 0 || drawH <= 0)
			return;

		// A transparent background is skipped entirely, leaving whatever lies beneath visible.
		if (_backgroundColor != SKColors.Transparent)
		{
			using var bgPaint = new SKPaint { Color = _backgroundColor, Style = SKPaintStyle.Fill };
			canvas.DrawRect(drawX, drawY, drawW, drawH, bgPaint);
		}

		// Draw world with Mercator projection
		// Load country boundary data first
		EnsureGeoDataLoaded();

		// Layer order is land, then arrows, then pins, so markers cover the arrow ends; the
		// loading dots go on top of everything.
		DrawCountries(canvas, drawX, drawY, drawW, drawH);
		DrawArrows(canvas, drawX, drawY, drawW, drawH);
		if (_useClimateAnalogReportStyle)
			DrawClimateAnalogReportPins(canvas, drawX, drawY, drawW, drawH);
		else
			DrawPins(canvas, drawX, drawY, drawW, drawH);

		// Draw pulsing loading indicator
		if (_isLoading)
		{
			DrawLoadingIndicator(canvas, drawX, drawY, drawW, drawH);
		}

		// Cleared only after a complete draw; the early returns above leave the dirty flag set.
		IsDirty = false;
	}

	/// <summary>
	/// Fills every country, then the origin country, then strokes all outlines, so borders are
	/// never hidden by fills. Drawing uses one matrix that maps path coordinates straight to
	/// pixels.
	/// </summary>
	private void DrawCountries(SKCanvas canvas, float drawX, float drawY, float drawW, float drawH)
	{
		if (_countryPaths == null || _countryPaths.Length == 0)
			return;

		// Returns early on a degenerate viewport, where scale comes back as zero.
		GetMapTransform(drawX, drawY, drawW, drawH, out var scale, out var mapX, out var mapY, out _, out _);
		if (scale <= 0)
			return;

		var zoomScale = scale;
		var translateX = mapX - _viewMinLon * zoomScale;
		// Y is flipped because Mercator Y grows northward and pixels grow downward. The
		// translation makes _viewMaxMercY land on mapY, matching the pin formula mapY +
		// (_viewMaxMercY - mercY) * scale.
		var translateY = mapY - _viewMaxMercY * (-zoomScale);

		var transform = new SKMatrix(
			zoomScale, 0, translateX,
			0, -zoomScale, translateY,
			0, 0, 1);

		// Clip to draw area
		canvas.Save();
		// Clips to the padded area, since the viewport can cover only part of the path data and
		// country shapes would otherwise spill past it.
		canvas.ClipRect(new SKRect(drawX, drawY, drawX + drawW, drawY + drawH));

		using var landPaint = new SKPaint
		{
			Color = _landFillColor,
			Style = SKPaintStyle.Fill,
			IsAntialias = true
		};

		// The stroke is specified in path units and then scaled by the matrix, so dividing by
		// zoomScale keeps the outline at _outlineWidth pixels at any zoom.
		using var outlinePaint = new SKPaint
		{
			Color = _outlineColor,
			Style = SKPaintStyle.Stroke,
			StrokeWidth = _outlineWidth / zoomScale, // Compensate for zoom so stroke stays consistent
			IsAntialias = true
		};

		using var originFillPaint = new SKPaint
		{
			Color = _originCountryFillColor,
			Style = SKPaintStyle.Fill,
			IsAntialias = true
		};
		SKPath? originCountryPath = null;

		// The origin country is the first path that contains the first pin's longitude and
		// Mercator Y. The test is done in path space, before the matrix is applied.
		if (_highlightOriginCountry && _pins.Count > 0)
		{
			var origin = _pins[0];
			var originX = (float)origin.Longitude;
			var originY = LatitudeToMercatorY(origin.Latitude);
			originCountryPath = _countryPaths.FirstOrDefault(path => path.Contains(originX, originY));
		}

		// The map matrix is pre-concatenated with the current one, so any transform the caller
		// already set still applies. Restore below undoes both the matrix and the clip.
		canvas.SetMatrix(canvas.TotalMatrix.PreConcat(transform));

		foreach (var path in _countryPaths)
		{
			canvas.DrawPath(path, landPaint);
		}

		if (originCountryPath != null)
		{
			canvas.DrawPath(originCountryPath, originFillPaint);
		}

		foreach (var path in _countryPaths)
		{
			canvas.DrawPath(path, outlinePaint);
		}

		// The origin outline is stroked again because its fill, drawn after the first land fills,
		// covers neighbours' earlier strokes along the shared border.
		if (originCountryPath != null)
		{
			canvas.DrawPath(originCountryPath, outlinePaint);
		}

		canvas.Restore();
	}

	/// <summary>
	/// Projects each pin with the same formula as the country matrix and skips pins whose centre
	/// falls outside the padded area. It draws the pin's shape with a white rim and an optional
	/// label to the right.
	/// </summary>
	private void DrawPins(SKCanvas canvas, float drawX, float drawY, float drawW, float drawH)
	{
		if (_pins.Count == 0)
			return;

		GetMapTransform(drawX, drawY, drawW, drawH, out var scale, out var mapX, out var mapY, out _, out _);
		if (scale <= 0)
			return;

		using var borderPaint = new SKPaint
		{
			Color = SKColors.White,
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 1.5f,
			IsAntialias = true
		};

		using var labelPaint = new SKPaint
		{
			Color = PinLabelColor,
			TextSize = 11,
			IsAntialias = true
		};

		foreach (var pin in _pins)
		{
			// Geographic to Mercator
			var mercY = LatitudeToMercatorY(pin.Latitude);

			// Mercator to screen
			var sx = mapX + (float)(pin.Longitude - _viewMinLon) * scale;
			var sy = mapY + (float)(_viewMaxMercY - mercY) * scale;

			// Skip pins outside draw area
			if (sx < drawX || sx > drawX + drawW || sy < drawY || sy > drawY + drawH)
				continue;

			var size = pin.Size;
			var color = pin.Color;

			using var fillPaint = new SKPaint
			{
				Color = color,
				Style = SKPaintStyle.Fill,
				IsAntialias = true
			};

			// Size acts as a radius or half width in each shape. A Shape value not listed here
			// draws no marker, but the label is still drawn.
			switch (pin.Shape)
			{
				case MapPinShape.Circle:
					canvas.DrawCircle(sx, sy, size, fillPaint);
					canvas.DrawCircle(sx, sy, size, borderPaint);
					break;
				case MapPinShape.Diamond:
				{
					using var dp = new SKPath();
					dp.MoveTo(sx, sy - size);
					dp.LineTo(sx + size, sy);
					dp.LineTo(sx, sy + size);
					dp.LineTo(sx - size, sy);
					dp.Close();
					canvas.DrawPath(dp, fillPaint);
					canvas.DrawPath(dp, borderPaint);
					break;
				}
				case MapPinShape.Square:
				{
					var rect = new SKRect(sx - size, sy - size, sx + size, sy + size);
					canvas.DrawRect(rect, fillPaint);
					canvas.DrawRect(rect, borderPaint);
					break;
				}
				case MapPinShape.Triangle:
				{
					using var tp = new SKPath();
					tp.MoveTo(sx, sy - size);
					tp.LineTo(sx + size, sy + size);
					tp.LineTo(sx - size, sy + size);
					tp.Close();
					canvas.DrawPath(tp, fillPaint);
					canvas.DrawPath(tp, borderPaint);
					break;
				}
			}

			// Label
			if (!string.IsNullOrEmpty(pin.Label))
			{
				// The label starts 4 pixels past the marker's right edge, with its baseline 4
				// pixels below the centre.
				canvas.DrawText(pin.Label, sx + size + 4, sy + 4, labelPaint);
			}
		}
	}

	/// <summary>
	/// Report style: for each visible pin, builds ten candidate callouts, picks the combination
	/// with the lowest overlap score, then draws dashed range circles, ringed markers, leaders,
	/// pipes and text. Marker size and styling vary by the pin's position in the list.
	/// </summary>
	private void DrawClimateAnalogReportPins(SKCanvas canvas, float drawX, float drawY, float drawW, float drawH)
	{
		if (_pins.Count == 0)
			return;

		GetMapTransform(drawX, drawY, drawW, drawH, out var scale, out var mapX, out var mapY, out _, out _);
		if (scale <= 0)
			return;

		// All report strokes and text are drawn in the single DefaultPinColor, except the second
		// metric line, which is black.
		var sageColor = DefaultPinColor;
		using var borderPaint = new SKPaint
		{
			Color = sageColor,
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 2.4f,
			IsAntialias = true
		};
		using var markerFillPaint = new SKPaint
		{
			Color = sageColor.WithAlpha(18),
			Style = SKPaintStyle.Fill,
			IsAntialias = true
		};
		using var plusPaint = new SKPaint
		{
			Color = sageColor,
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 5f,
			StrokeCap = SKStrokeCap.Round,
			IsAntialias = true
		};
		using var leaderPaint = new SKPaint
		{
			Color = sageColor,
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 1.4f,
			IsAntialias = true
		};
		using var pipePaint = new SKPaint
		{
			Color = sageColor,
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 2.2f,
			StrokeCap = SKStrokeCap.Round,
			IsAntialias = true
		};
		using var guidePaint = new SKPaint
		{
			Color = sageColor.WithAlpha(210),
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 1.1f,
			PathEffect = SKPathEffect.CreateDash([8f, 8f], 0f),
			IsAntialias = true
		};

		// Uses a Lato typeface when FromFamilyName returns one, and otherwise the StyleManager
		// medium face. Measuring and drawing share it, so measured widths match what is drawn.
		var localTypeface = SKTypeface.FromFamilyName("Lato", StyleManager.Medium)
			?? StyleManager.GetTypeface(StyleManager.Medium);
		using var metricFont = CreateReportFont(localTypeface, 14);
		using var cityFont = CreateReportFont(localTypeface, 16);
		using var yearPaint = new SKPaint
		{
			Color = sageColor,
			IsAntialias = true,
			Style = SKPaintStyle.Fill
		};
		using var metricPaint = new SKPaint
		{
			Color = SKColors.Black,
			IsAntialias = true,
			Style = SKPaintStyle.Fill
		};

		var candidates = new List<List<ReportMapCallout>>();
		for (var index = 0; index < _pins.Count; index++)
		{
			var pin = _pins[index];
			var mercY = LatitudeToMercatorY(pin.Latitude);
			var sx = mapX + (float)(pin.Longitude - _viewMinLon) * scale;
			var sy = mapY + (float)(_viewMaxMercY - mercY) * scale;

			if (sx < drawX || sx > drawX + drawW || sy < drawY || sy > drawY + drawH)
				continue;

			// Sizes come from the pin's index in the full list, not its position among visible
			// pins.
			var ringR = ReportRingRadius(index);
			var yearFontSize = ReportYearFontSize(index);
			var yearText = !string.IsNullOrWhiteSpace(pin.BadgeText) ? pin.BadgeText : string.Empty;
			var cityText = CleanReportPinLabel(pin.Label);

			// Search for a single calibrated callout so its box, connectors, and
			// year/metric anchors are all generated by the same geometry model.
			var preferredSide = index == 0 ? -1f : 1f;
			// The first pin prefers a callout on its left and all others prefer the right. Each
			// side is tried with five lane offsets from the pin's Y, giving ten candidates.
			var candidateLayouts = new List<ReportMapCallout>();
			var sideOrder = new[] { preferredSide, -preferredSide };
			var laneOffsets = new[] { 0f, -56f, 56f, -112f, 112f };
			// The year is measured at this pin's own font size, matching the font created for it
			// at draw time.
			using var yearMeasureFont = CreateReportFont(localTypeface, yearFontSize);
			foreach (var side in sideOrder)
			{
				foreach (var laneOffset in laneOffsets)
				{
					candidateLayouts.Add(CreateReportCallout(
						index, pin, sx, sy, ringR, yearText, cityText,
						side, laneOffset, side == preferredSide, yearMeasureFont,
						yearFontSize, metricFont, _reportCalloutMinX,
						drawX, drawY, drawW, drawH));
				}
			}
			candidates.Add(candidateLayouts);
		}

		// Guide circles are drawn only when at least two callouts survive. Their centre is the
		// first selected layout, which is the first visible pin.
		var selectedLayouts = ChooseReportCalloutLayouts(candidates);
		if (selectedLayouts.Count > 1)
		{
			var first = selectedLayouts[0];
			canvas.Save();
			canvas.ClipRect(new SKRect(drawX, drawY, drawX + drawW, drawY + drawH));
			for (var index = 1; index < selectedLayouts.Count; index++)
			{
				var layout = selectedLayouts[index];
				// Each circle's radius is the pixel distance to another pin. Pins within one pixel
				// of the centre get no circle.
				var centerDx = layout.PinX - first.PinX;
				var centerDy = layout.PinY - first.PinY;
				var centerDistance = MathF.Sqrt(centerDx * centerDx + centerDy * centerDy);
				if (centerDistance <= 1f)
					continue;
				canvas.DrawCircle(first.PinX, first.PinY, centerDistance, guidePaint);
			}
			canvas.Restore();
		}

		foreach (var layout in selectedLayouts)
		{
			var left = layout.PinX;
			var top = layout.PinY;
			var ringRadius = layout.RingRadius;
			// Plus arm length is a fraction of the ring radius. For index 0, that is 45 * 0.42,
			// about 18.9 pixels.
			var plusRadius = ringRadius * ReportPlusRadiusRatio(layout.Index);

			// Marker ring
			markerFillPaint.Color = sageColor.WithAlpha(ReportRingFillAlpha(layout.Index));
			plusPaint.StrokeWidth = ReportPlusStrokeWidth(layout.Index);
			canvas.DrawCircle(left, top, ringRadius, markerFillPaint);
			canvas.DrawCircle(left, top, ringRadius, borderPaint);
			canvas.DrawLine(left - plusRadius, top, left + plusRadius, top, plusPaint);
			canvas.DrawLine(left, top - plusRadius, left, top + plusRadius, plusPaint);

			// The leader runs diagonally from the ring edge at the pin's height to the elbow on
			// the lane line, then horizontally to the pipe.
			canvas.DrawLine(layout.LeaderAnchorX, layout.PinY, layout.LeaderElbowX, layout.LeaderY, leaderPaint);
			canvas.DrawLine(layout.LeaderElbowX, layout.LeaderY, layout.LeaderPipeX, layout.LeaderY, leaderPaint);
			canvas.DrawLine(layout.PipeX, layout.PipeTop, layout.PipeX, layout.PipeBottom, pipePaint);

			if (!string.IsNullOrWhiteSpace(layout.Year))
			{
				using var yearFont = CreateReportFont(localTypeface, layout.YearFontSize);
				canvas.DrawText(layout.Year, layout.YearX, layout.YearBaseline, SKTextAlign.Left, yearFont, yearPaint);
			}

			if (!string.IsNullOrWhiteSpace(layout.MetricLine1))
				canvas.DrawText(layout.MetricLine1, layout.MetricX, layout.MetricLine1Baseline, SKTextAlign.Left, metricFont, yearPaint);
			if (!string.IsNullOrWhiteSpace(layout.MetricLine2))
				canvas.DrawText(layout.MetricLine2, layout.MetricX, layout.MetricLine2Baseline, SKTextAlign.Left, metricFont, metricPaint);

			if (!string.IsNullOrWhiteSpace(layout.City))
			{
				var cityWidth = cityFont.MeasureText(layout.City);
				// The city name is centred under the ring, 18 pixels below its bottom edge.
				canvas.DrawText(layout.City, left - cityWidth / 2f, top + ringRadius + 18, SKTextAlign.Left, cityFont, yearPaint);
			}
		}
	}

	/// <summary>
	/// Builds one callout for a pin, given a side and a lane offset. It switches side when the box
	/// fits only on the other side and slides the box inside the horizontal limits. It returns
	/// every anchor point plus a penalty that ChooseReportCalloutLayouts adds to overlap costs.
	/// </summary>
	private static ReportMapCallout CreateReportCallout(
		int index,
		MapPin pin,
		float pinX,
		float pinY,
		float ringR,
		string year,
		string city,
		float preferredSide,
		float laneOffset,
		bool preferredSideCandidate,
		SKFont yearFont,
		float yearFontSize,
		SKFont metricFont,
		float reportCalloutMinX,
		float drawX,
		float drawY,
		float drawW,
		float drawH)
	{
		// Missing metric lines become empty strings; MeasureText gives them zero width, and they
		// are not drawn.
		var metricLine1 = pin.ReportMetricLine1 ?? string.Empty;
		var metricLine2 = pin.ReportMetricLine2 ?? string.Empty;

		// All text widths are measured with the same native font objects about
		// to draw them. Callouts never expand beyond the export bounds on either
		// edge.
		var yearWidth = Math.Max(MeasureText(yearFont, year), 70);
		// Minimum widths of 70 and 74 keep short or empty text from shrinking the box.
		var metricWidth = Math.Max(
			Math.Max(MeasureText(metricFont, metricLine1), MeasureText(metricFont, metricLine2)),
			74);
		var textColumnWidth = yearWidth + 10 + metricWidth;
		// Example: with both widths at their minimums, the text column is 70 + 10 + 74 = 154 and
		// boxW is 196.
		var boxW = textColumnWidth + 42;
		var minCalloutX = drawX + 8;
		var maxCalloutX = drawX + drawW - 8;
		// The right limit always stays drawX + drawW - 8. A caller-supplied left limit only moves
		// the left edge, clamped so it cannot pass the right one.
		var minVisibleX = float.IsNaN(reportCalloutMinX)
			? minCalloutX
			: Math.Clamp(reportCalloutMinX, minCalloutX, maxCalloutX);

		var side = preferredSide < 0 ? -1f : 1f;
		// The lane is clamped so the box, from laneY - 30 to laneY + 24, stays at least 8 pixels
		// inside the top and bottom of the draw area.
		var laneY = Math.Clamp(pinY + laneOffset, drawY + 8 + 30, drawY + drawH - 8 - 24);
		const float minimumHorizontalReach = 0f;
		// The elbow is offset horizontally by the same distance as vertically, giving a 45 degree
		// diagonal. A lane offset of 56 moves the elbow 56 pixels further out.
		var laneDistance = Math.Abs(laneY - pinY);
		var ringEdgeX = side < 0 ? pinX - ringR : pinX + ringR;
		var elbowX = ringEdgeX + side * laneDistance;
		var leftBoxX = elbowX - minimumHorizontalReach - boxW;
		var rightBoxX = elbowX + minimumHorizontalReach;
		// Flips side only when the preferred side overflows and the other side fits. If both
		// overflow, the preferred side is kept and the shift below handles it.
		if (side < 0 && leftBoxX < minVisibleX && rightBoxX + boxW <= maxCalloutX)
			side = 1f;
		else if (side > 0 && rightBoxX + boxW > maxCalloutX && leftBoxX >= minVisibleX)
			side = -1f;

		// Recomputed because side may have changed above.
		ringEdgeX = side < 0 ? pinX - ringR : pinX + ringR;
		elbowX = ringEdgeX + side * laneDistance;
		float boxX;
		float boxRight;
		float yearX;
		float pipeX;
		float metricX;
		// On the left, the year sits at the box's left edge, with the pipe and metrics toward the
		// pin. On the right, the metrics start 42 pixels past the elbow, followed by the pipe,
		// then the year. With the minimum widths, a left box has the year at boxX, the pipe at
		// boxX + 75 and the metrics at boxX + 85.
		if (side < 0)
		{
			boxRight = elbowX - minimumHorizontalReach;
			boxX = boxRight - boxW;
			yearX = boxX;
			pipeX = yearX + yearWidth + 5;
			metricX = pipeX + 10;
		}
		else
		{
			boxX = elbowX + minimumHorizontalReach;
			metricX = boxX + 42;
			pipeX = metricX + metricWidth + 10;
			yearX = pipeX + 10;
			boxRight = yearX + yearWidth;
		}

		// Despite its name, this collects a penalty of 1000 per pixel the box is slid to fit.
		// Unshifted candidates therefore win whenever one exists.
		var leaderX = 0f;
		if (boxX < minVisibleX)
		{
			var shift = minVisibleX - boxX;
			boxX += shift;
			boxRight += shift;
			pipeX += shift;
			yearX += shift;
			metricX += shift;
			leaderX += shift * 1000f;
		}
		else if (boxRight > maxCalloutX)
		{
			var shift = maxCalloutX - boxRight;
			boxX += shift;
			boxRight += shift;
			pipeX += shift;
			yearX += shift;
			metricX += shift;
			leaderX += -shift * 1000f;
		}

		// Box top, pipe ends and text baselines are all fixed offsets from the lane line.
		var boxY = laneY - 30;
		var pipeTop = laneY - 24;
		var pipeBottom = laneY + 24;
		// The year baseline sits 0.34 of its font size below the lane. At 38 points, that is about
		// 12.9 pixels.
		var yearBaseline = laneY + yearFontSize * .34f;
		var metricLine1Y = laneY - 5;
		var metricLine2Y = laneY + 13;
		// Penalty example: a non-preferred side adds 90, and a 56 pixel lane offset adds 140,
		// totalling 230 before any shift cost.
		var bandPenalty = (preferredSideCandidate ? 0 : 90f) +
			laneDistance * 2.5f + leaderX;
		return new ReportMapCallout(
			index,
			pinX,
			pinY,
			ringR,
			side,
			new SKRect(boxX, boxY, boxRight, laneY + 24),
			year,
			city,
			metricLine1,
			metricLine2,
			yearX,
			yearBaseline,
			pipeX,
			pipeTop,
			pipeBottom,
			metricX,
			metricLine1Y,
			metricLine2Y,
			ringEdgeX,
			elbowX,
			pipeX,
			laneY,
			yearFontSize,
			bandPenalty);
	}

	/// <summary>
	/// One font setup used for both measuring and drawing report text, so measured widths agree
	/// with what is drawn.
	/// </summary>
	private static SKFont CreateReportFont(SKTypeface typeface, float size)
	{
		return new SKFont(typeface, size)
		{
			Subpixel = true,
			Hinting = SKFontHinting.Slight,
			Edging = SKFontEdging.Antialias
		};
	}

	/// <summary>
	/// Per-index marker styling: index 0 gets the largest ring, index 1 a medium ring, and every
	/// later index the smallest. The tables below follow the same index order.
	/// </summary>
	private static float ReportRingRadius(int index) => index switch
	{
		0 => 45f,
		1 => 30f,
		_ => 15f
	};

	private static byte ReportRingFillAlpha(int index) => index switch
	{
		0 => 10,
		1 => 40,
		_ => 70
	};

	private static float ReportPlusRadiusRatio(int index) => index switch
	{
		0 => 0.42f,
		1 => 0.44f,
		_ => 0.48f
	};

	private static float ReportPlusStrokeWidth(int index) => index switch
	{
		0 => 5f,
		1 => 4.4f,
		_ => 3.8f
	};

	/// <summary>
	/// Only the pin at index 2 gets the larger 46 point year; all others use 38.
	/// </summary>
	private static float ReportYearFontSize(int index)
	{
		return index == 2 ? 46f : 38f;
	}

	private static float TotalOverlapArea(ReportMapCallout layout, IReadOnlyList<ReportMapCallout> existing)
	{
		var total = 0f;
		var box = Inflate(layout.Box, 6f);
		foreach (var candidate in existing) {
			total += OverlapArea(box, Inflate(candidate.Box, 6f));
		}
		return total;
	}

	/// <summary>
	/// Exhaustive depth-first search that assigns one candidate to each pin, scores each complete
	/// assignment, and keeps the strictly lowest, so the first found wins ties. With ten candidates
	/// per pin, n visible pins give 10 to the power n assignments. If any inner list is empty, no
	/// assignment completes and the result is empty.
	/// </summary>
	private static List<ReportMapCallout> ChooseReportCalloutLayouts(IReadOnlyList<IReadOnlyList<ReportMapCallout>> candidates)
	{
		if (candidates.Count == 0)
			return [];

		var bestScore = float.PositiveInfinity;
		var bestLayouts = new List<ReportMapCallout>(candidates.Count);
		var current = new ReportMapCallout[candidates.Count];

		void Search(int index)
		{
			// A complete assignment is copied out of the shared array, because deeper recursion
			// keeps overwriting it.
			if (index == candidates.Count)
			{
				var layouts = current.ToList();
				var score = ScoreReportCalloutLayout(layouts);
				if (score < bestScore)
				{
					bestScore = score;
					bestLayouts = layouts;
				}
				return;
			}

			foreach (var candidate in candidates[index])
			{
				current[index] = candidate;
				Search(index + 1);
			}
		}

		Search(0);
		return bestLayouts;
	}

	/// <summary>
	/// Sum of each callout's own penalty, plus ten times the pairwise overlap of boxes inflated by
	/// 8 pixels, each pair counted once, plus six times each box's overlap with every other pin's
	/// marker inflated by 5 pixels. Example: a 10 by 20 box overlap adds 2000.
	/// </summary>
	private static float ScoreReportCalloutLayout(IReadOnlyList<ReportMapCallout> layouts)
	{
		var score = 0f;
		for (var i = 0; i < layouts.Count; i++)
		{
			var layout = layouts[i];
			// Preference penalty plus weighted overlap with the other callout
			// boxes and the other markers.
			score += layout.PreferencePenalty;
			var inflatedBox = Inflate(layout.Box, 8f);

			for (var j = i + 1; j < layouts.Count; j++)
			{
				score += OverlapArea(inflatedBox, Inflate(layouts[j].Box, 8f)) * 10f;
			}

			for (var j = 0; j < layouts.Count; j++)
			{
				if (i == j) continue;
				var markerBox = layouts[j].MarkerBox;
				score += OverlapArea(inflatedBox, Inflate(markerBox, 5f)) * 6f;
			}
		}
		return score;
	}

	/// <summary>
	/// Returns the area of intersection, or zero when the rectangles only touch or are apart. For
	/// (0,0,10,10) and (5,5,20,20), this gives 25.
	/// </summary>
	private static float OverlapArea(SKRect a, SKRect b)
	{
		var xOverlap = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
		var yOverlap = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
		return xOverlap > 0 && yOverlap > 0 ? xOverlap * yOverlap : 0f;
	}

	/// <summary>
	/// Grows a rectangle by the value on all four sides.
	/// </summary>
	private static SKRect Inflate(SKRect rect, float value)
	{
		return new SKRect(rect.Left - value, rect.Top - value, rect.Right + value, rect.Bottom + value);
	}

	/// <summary>
	/// Everything needed to draw one report callout in pixels, plus the penalty used for scoring.
	/// LeaderAnchorX is the ring edge, LeaderElbowX is the diagonal's end, and LeaderPipeX and
	/// PipeX are the same value.
	/// </summary>
	private readonly record struct ReportMapCallout(
		int Index,
		float PinX,
		float PinY,
		float RingRadius,
		float Side,
		SKRect Box,
		string Year,
		string City,
		string MetricLine1,
		string MetricLine2,
		float YearX,
		float YearBaseline,
		float PipeX,
		float PipeTop,
		float PipeBottom,
		float MetricX,
		float MetricLine1Baseline,
		float MetricLine2Baseline,
		float LeaderAnchorX,
		float LeaderElbowX,
		float LeaderPipeX,
		float LeaderY,
		float YearFontSize,
		float PreferencePenalty)
	{
		/// <summary>
		/// The ring's bounding square, used in scoring to keep other callouts off this pin's
		/// marker.
		/// </summary>
		public SKRect MarkerBox => new(
			PinX - RingRadius, PinY - RingRadius,
			PinX + RingRadius, PinY + RingRadius);
	}

	/// <summary>
	/// Blank text measures as zero, so empty years and metric lines fall back to the minimum
	/// widths.
	/// </summary>
	private static float MeasureText(SKFont font, string text)
	{
		return string.IsNullOrWhiteSpace(text) ? 0f : font.MeasureText(text);
	}

	/// <summary>
	/// Keeps only the text before the first parenthesis, trimmed. For example, "Paris (FR)" becomes
	/// "Paris", and a label starting with '(' becomes empty.
	/// </summary>
	private static string CleanReportPinLabel(string? label)
	{
		if (string.IsNullOrWhiteSpace(label))
			return string.Empty;

		var parenIndex = label.IndexOf('(', StringComparison.Ordinal);
		return (parenIndex >= 0 ? label[..parenIndex] : label).Trim();
	}

	/// <summary>
	/// Joins each pin to the next in list order with a curved stroke and a triangular head.
	/// Endpoints are pulled back by each pin's size, so the curve starts and ends outside the
	/// markers.
	/// </summary>
	private void DrawArrows(SKCanvas canvas, float drawX, float drawY, float drawW, float drawH)
	{
		if (_pins.Count < 2 || !_showArrows)
			return;

		GetMapTransform(drawX, drawY, drawW, drawH, out var scale, out var mapX, out var mapY, out _, out _);
		if (scale <= 0)
			return;

		using var arrowPaint = new SKPaint
		{
			Color = _arrowColor,
			Style = SKPaintStyle.Stroke,
			StrokeWidth = _arrowWidth,
			IsAntialias = true,
			StrokeCap = SKStrokeCap.Round
		};

		using var arrowHeadPaint = new SKPaint
		{
			Color = _arrowColor,
			Style = SKPaintStyle.Fill,
			IsAntialias = true
		};

		for (var i = 0; i < _pins.Count - 1; i++)
		{
			var from = _pins[i];
			var to = _pins[i + 1];

			// Convert to screen coords
			var fromMercY = LatitudeToMercatorY(from.Latitude);
			var fromX = mapX + (float)(from.Longitude - _viewMinLon) * scale;
			var fromY = mapY + (float)(_viewMaxMercY - fromMercY) * scale;

			var toMercY = LatitudeToMercatorY(to.Latitude);
			var toX = mapX + (float)(to.Longitude - _viewMinLon) * scale;
			var toY = mapY + (float)(_viewMaxMercY - toMercY) * scale;

			float dx = toX - fromX, dy = toY - fromY;
			var dist = MathF.Sqrt(dx * dx + dy * dy);
			// Pins under one pixel apart are skipped, since the direction would divide by a
			// near-zero length.
			if (dist < 1) continue;

			// Unit vector perpendicular to the segment. The control point is pushed 15% of the
			// distance along it, so every arrow bows to the same side relative to its direction.
			var perpX = -dy / dist;
			var perpY = dx / dist;
			// Offset the control point perpendicular to the line to curve the path.
			var offset = 0.15f * dist;
			var midX = (fromX + toX) / 2f + perpX * offset;
			var midY = (fromY + toY) / 2f + perpY * offset;

			var tangentStartX = midX - fromX;
			var tangentStartY = midY - fromY;
			float tLen = MathF.Sqrt(tangentStartX * tangentStartX + tangentStartY * tangentStartY);
			if (tLen < 1) continue;
			tangentStartX /= tLen;
			tangentStartY /= tLen;

			// The start is moved along the curve's starting tangent by the origin pin's size plus
			// 4 pixels.
			var arrowHeadLen = from.Size + 4; // Start head outside the origin pin
			var arrowStartX = fromX + tangentStartX * arrowHeadLen;
			var arrowStartY = fromY + tangentStartY * arrowHeadLen;

			var tangentEndX = toX - midX;
			var tangentEndY = toY - midY;
			var tLen2 = MathF.Sqrt(tangentEndX * tangentEndX + tangentEndY * tangentEndY);
			if (tLen2 < 1) continue;
			tangentEndX /= tLen2;
			tangentEndY /= tLen2;

			// End the quadratic stroke just behind the arrowhead's base.
			var arrowHeadSize = to.Size;
			// Sets the head's side length: 4 times the stroke width, or 6 times in report style.
			// With the default width of 2, the head sides are 8 pixels.
			var lineWidth = _arrowWidth * (_useClimateAnalogReportStyle ? 6f : 4f);
			var arrowEndOffset = arrowHeadSize + 4;
			// This point is the head's tip, placed the target pin's size plus 4 pixels before the
			// pin along the end tangent.
			var arrowEndBaseX = toX - tangentEndX * arrowEndOffset;
			var arrowEndBaseY = toY - tangentEndY * arrowEndOffset;
			// The stroke stops half a head length behind the tip, inside the head. Its round cap
			// is then covered by the filled triangle rather than poking past the tip.
			var lineEndX = arrowEndBaseX - tangentEndX * lineWidth * .5f;
			var lineEndY = arrowEndBaseY - tangentEndY * lineWidth * .5f;

			// Draw connection line going through the control point Bezier to mimic a curved path
			using var pathArc = new SKPath();
			pathArc.MoveTo(arrowStartX, arrowStartY);
			pathArc.QuadTo(midX, midY, lineEndX, lineEndY);
			canvas.DrawPath(pathArc, arrowPaint);

			// Draw arrowhead with a clockwise winding order.
			var headDirectionX = -tangentEndX;
			// The two back corners lie one head length from the tip, along the reversed tangent
			// rotated by ±30 degrees, forming a 60 degree point.
			var headDirectionY = -tangentEndY;
			var clockwiseRadians = MathF.PI / 6f;
			var cos = MathF.Cos(clockwiseRadians);
			var sin = MathF.Sin(clockwiseRadians);
			var headPoint1X = arrowEndBaseX + lineWidth * (headDirectionX * cos - headDirectionY * sin);
			var headPoint1Y = arrowEndBaseY + lineWidth * (headDirectionX * sin + headDirectionY * cos);
			var headPoint2X = arrowEndBaseX + lineWidth * (headDirectionX * cos + headDirectionY * sin);
			var headPoint2Y = arrowEndBaseY + lineWidth * (-headDirectionX * sin + headDirectionY * cos);

			using var arrowHead = new SKPath();
			arrowHead.MoveTo(arrowEndBaseX, arrowEndBaseY);
			arrowHead.LineTo(headPoint1X, headPoint1Y);
			arrowHead.LineTo(headPoint2X, headPoint2Y);
			arrowHead.Close();
			canvas.DrawPath(arrowHead, arrowHeadPaint);
		}
	}

	/// <summary>
	/// Three dots, 16 pixels apart, centred horizontally at 65% of the height. Each dot's alpha
	/// follows a sine of the elapsed loading time.
	/// </summary>
	private void DrawLoadingIndicator(SKCanvas canvas, float drawX, float drawY, float drawW, float drawH)
	{
		var centerX = drawX + drawW / 2f;
		var centerY = drawY + drawH * .65f;

		var dotSpacing = 16f;
		var startX = centerX - dotSpacing;

		for (var i = 0; i < 3; i++)
		{
			// Each dot lags the previous one by 0.7 radians, so the brightness travels left to
			// right. One full cycle takes π/2 time units.
			var phase = (MathF.Sin(_loadingTime * 4f - i * 0.7f) + 1f) / 2f;
			// Alpha ranges from 80 at phase 0 to 255 at phase 1, so dots never disappear
			// completely.
			var alpha = (byte)(80 + (int)(175 * phase));
			using var dotPaint = new SKPaint
			{
				Color = new SKColor(80, 80, 80, alpha),
				Style = SKPaintStyle.Fill,
				IsAntialias = true
			};

			canvas.DrawCircle(startX + i * dotSpacing, centerY, 4, dotPaint);
		}
	}

	/// <summary>Lazy-loads the GeoJSON country boundary data from embedded resource.</summary>
	static void EnsureGeoDataLoaded()
	{
		// Double-checked locking: the unlocked test skips the lock once loaded, and the second
		// test inside stops two threads from both parsing.
		if (_countryPaths != null)
			return;

		lock (_geoLock)
		{
			if (_countryPaths != null)
				return;
			using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(GeoJsonResourceName);
			if (stream == null)
			{
				// An empty array rather than null marks a missing resource as handled, so later
				// draws do not retry and DrawCountries simply returns.
				_countryPaths = [];
				return;
			}

			var paths = new List<SKPath>();
			// If parsing throws, the exception leaves the cache null, so the next draw attempts to
			// load again.
			using var doc = JsonDocument.Parse(stream);
			var root = doc.RootElement;

			if (root.TryGetProperty("features", out var features))
			{
				// Each feature becomes at most one path. Only Polygon and MultiPolygon geometries
				// are read; features of other types, or missing geometry, type or coordinates, are
				// skipped.
				foreach (var feature in features.EnumerateArray())
				{
					if (!feature.TryGetProperty("geometry", out var geo))
						continue;
					if (!geo.TryGetProperty("type", out var typeProp))
						continue;

					var type = typeProp.GetString();
					if (!geo.TryGetProperty("coordinates", out var coords))
						continue;

					if (type == "Polygon")
					{
						var path = ParsePolygon(coords);
						if (path != null)
							paths.Add(path);
					}
					else if (type == "MultiPolygon")
					{
						var path = ParseMultiPolygon(coords);
						if (path != null)
							paths.Add(path);
					}
				}
			}

			_countryPaths = paths.ToArray();
		}
	}

	/// <summary>Parses GeoJSON Polygon coordinates [[lon, lat], ...] into SKPath.</summary>
	static SKPath? ParsePolygon(JsonElement rings)
	{
		// Paths use even-odd fill, so inner rings such as lakes or enclaves render as holes.
		// Points are stored as longitude and Mercator Y, the same space the draw matrix expects.
		var path = new SKPath { FillType = SKPathFillType.EvenOdd };
		bool hasPoints = false;

		foreach (var ring in rings.EnumerateArray())
		{
			bool first = true;
			foreach (var coord in ring.EnumerateArray())
			{
				// Only the first two entries of each position are read; any extra values are
				// ignored.
				var lon = (float)coord[0].GetDouble();
				var lat = coord[1].GetDouble();
				var mercY = LatitudeToMercatorY(lat);

				if (first)
				{
					path.MoveTo(lon, mercY);
					first = false;
				}
				else
				{
					path.LineTo(lon, mercY);
				}
				hasPoints = true;
			}
			// Each ring is closed as its own contour, so the outer boundary and its holes stay
			// separate.
			path.Close();
		}

		// Returns null instead of an empty path, so the loader adds nothing for a geometry without
		// coordinates.
		if (!hasPoints)
		{
			path.Dispose();
			return null;
		}
		return path;
	}

	/// <summary>Parses GeoJSON MultiPolygon coordinates [[[[lon, lat], ...]]] into SKPath.</summary>
	static SKPath? ParseMultiPolygon(JsonElement polygons)
	{
		// Same as ParsePolygon, but all parts of the geometry go into one even-odd path, so a
		// country's islands fill and hit-test as one shape.
		var path = new SKPath { FillType = SKPathFillType.EvenOdd };
		bool hasPoints = false;

		foreach (var polygon in polygons.EnumerateArray())
		{
			foreach (var ring in polygon.EnumerateArray())
			{
				bool first = true;
				foreach (var coord in ring.EnumerateArray())
				{
					var lon = (float)coord[0].GetDouble();
					var lat = coord[1].GetDouble();
					var mercY = LatitudeToMercatorY(lat);

					if (first)
					{
						path.MoveTo(lon, mercY);
						first = false;
					}
					else
					{
						path.LineTo(lon, mercY);
					}
					hasPoints = true;
				}
				path.Close();
			}
		}

		if (!hasPoints)
		{
			path.Dispose();
			return null;
		}
		return path;
	}
	
	// -------------------------------------------------------------------------
	// PROJECTION MATH
	// -------------------------------------------------------------------------
	
	void GetMapTransform(
		float drawX, float drawY, float drawW, float drawH,
		out float scale, out float mapX, out float mapY, out float mapW, out float mapH)
	{
		// Converts the viewport into one uniform pixels-per-unit scale and a centred origin. Every
		// draw method projects with mapX + (lon - _viewMinLon) * scale and mapY + (_viewMaxMercY -
		// mercY) * scale. A degenerate viewport returns a scale of zero, which callers treat as a
		// signal to skip drawing.
		var spanX = _viewMaxLon - _viewMinLon;
		var spanY = _viewMaxMercY - _viewMinMercY;

		if (spanX <= 0 || spanY <= 0)
		{
			scale = 0;
			mapX = mapY = mapW = mapH = 0;
			return;
		}

		var scaleX = drawW / spanX;
		var scaleY = drawH / spanY;
		// The smaller scale keeps shapes undistorted. Example: a 720 by 360 area with a 360 by 360
		// viewport gives a scale of 1, so the map is 360 pixels wide and sits 180 pixels in from
		// drawX.
		scale = Math.Min(scaleX, scaleY);

		mapW = spanX * scale;
		mapH = spanY * scale;
		mapX = drawX + (drawW - mapW) / 2f; // Center horizontally
		mapY = drawY + (drawH - mapH) / 2f; // Center vertically
	}

	static float LatitudeToMercatorY(double latDeg)
	{
		// The clamp keeps the poles finite; ±85.051129 maps to about ±180, matching the longitude
		// span.
		latDeg = Math.Max(-MaxMercatorLat, Math.Min(MaxMercatorLat, latDeg));
		var latRad = latDeg * Math.PI / 180.0;
		// Result is in degree-like units. For example, latitude 0 gives 0 and latitude 45 gives
		// about 50.5.
		return (float)(Math.Log(Math.Tan(Math.PI / 4.0 + latRad / 2.0)) * (180.0 / Math.PI));
	}

	static double MercatorYToLatitude(float mercYDeg)
	{
		var yRad = mercYDeg * Math.PI / 180.0;
		var latRad = 2.0 * Math.Atan(Math.Exp(yRad)) - Math.PI / 2.0;
		return latRad * 180.0 / Math.PI;
	}
}
