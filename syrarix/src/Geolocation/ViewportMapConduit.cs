using OpenGL;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using SkiaSharp;
using syrarix.Core.Geolocation;
using syrarix.Data;
using syrarix.GIS;
using syrarix.Utils;

namespace syrarix.Geolocation;

/// <summary>
/// The map under the model: web-mercator tiles around the map origin, fetched through
/// TextureService and laid on the ground plane through the map settings' coordinate system and
/// the project north, drawn at the settings' opacity. While the map is dragged, PreviewOrigin
/// shifts the tiles on screen; the drop loads the tiles around the new origin.
/// </summary>
internal sealed class ViewportMapConduit : DisplayConduit
{
    private const int Zoom = 17;
    /// <summary>Tiles on each side of the origin's tile: 5 x 5 tiles, about 1.5 km across.</summary>
    private const int TileRadius = 2;

    private sealed class Tile
    {
        public int X, Y;
        public TileCoordinates Coordinates;
        public PendingTexture? Pending;
        public readonly MapTileBuffers Buffers = new();
    }

    private readonly CoordinateTransformer _transformer = new();
    private readonly object _lock = new();
    private List<Tile> _tiles = new();
    private CancellationTokenSource _loading;

    /// <summary>The dragged origin (metres, projected) while the map is panned; Unset otherwise.</summary>
    public Point3d PreviewOrigin { get; set; } = Point3d.Unset;

    public CoordinateTransformer GetCoordinateTransformer() => _transformer;

    /// <summary>
    /// Places the tiles anew for the settings' coordinate system, origin and project north, and
    /// loads them.
    /// </summary>
    public void Update()
    {
        var settings = SyrarixData.GlobalSettings?.MapSettings;
        if (settings == null)
            return;

        if (settings.ProjectionEpsgCode is int epsg && CoordinateReferenceSystemCatalog.TryGetProjected(epsg, out var projection))
            _transformer.UpdateCoordinateReferenceSystem(projection);
        else
            _transformer.UpdateUtmSettings((int)settings.UtmZone.CurrentValue, settings.IsNorthernHemisphere.Active);
        _transformer.OriginPoint = settings.OriginPoint;
        _transformer.ProjectNorthDegrees = SyrarixData.GlobalSettings.ProjectNorth?.CurrentValue ?? 0;

        _loading?.Cancel();
        var loading = _loading = new CancellationTokenSource();
        // While the map is off nothing is fetched: the first frame after it is switched on loads it.
        List<Tile> tiles = Enabled ? PlaceTiles() : new List<Tile>();
        List<Tile> old;
        lock (_lock)
        {
            old = _tiles;
            _tiles = tiles;
        }
        foreach (Tile tile in old)
            tile.Buffers.CleanupTexture();

        var mode = settings.MapType == MapType.Satellite
            ? TextureService.TextureMode.Satellite
            : TextureService.TextureMode.LandUse;
        var service = new TextureService();
        foreach (Tile tile in tiles)
            _ = Task.Run(() => LoadTileAsync(service, tile, mode, settings.ApiKey, loading.Token));
    }

    /// <summary>Ends a drag by loading the tiles of the committed origin; during it, the draw shifts them.</summary>
    public void UpdateDrag()
    {
        if (!PreviewOrigin.IsValid)
            Update();
    }

    public void UpdateProjectNorth() => Update();

    /// <summary>The tile grid around the origin's tile, with its corners in model space (document units).</summary>
    private List<Tile> PlaceTiles()
    {
        var origin = _transformer.ProjectedToWorld(_transformer.OriginPoint);
        int n = 1 << Zoom;
        int centreX = (int)Math.Floor((origin.X + 180.0) / 360.0 * n);
        double latitude = origin.Y * Math.PI / 180.0;
        int centreY = (int)Math.Floor((1.0 - Math.Log(Math.Tan(latitude) + 1.0 / Math.Cos(latitude)) / Math.PI) / 2.0 * n);
        double toDocument = ExtensionMethods.ConvertMetersToDocumentUnitsOrDefault(1.0);

        double Longitude(int x) => x / (double)n * 360.0 - 180.0;
        double Latitude(int y) => Math.Atan(Math.Sinh(Math.PI * (1 - 2.0 * y / n))) * 180.0 / Math.PI;
        Point3d Model(double lon, double lat)
        {
            var model = _transformer.WorldToModel(new(lon, lat, 0));
            return new Point3d(model.X * toDocument, model.Y * toDocument, 0);
        }

        var tiles = new List<Tile>();
        for (int y = centreY - TileRadius; y <= centreY + TileRadius; y++)
        {
            for (int x = centreX - TileRadius; x <= centreX + TileRadius; x++)
            {
                if (y < 0 || y >= n)
                    continue;
                int wrapped = ((x % n) + n) % n;
                var coordinates = new TileCoordinates
                {
                    LonMin = Longitude(x), LonMax = Longitude(x + 1),
                    LatMin = Latitude(y + 1), LatMax = Latitude(y),
                };
                // North-west, north-east, south-east, south-west.
                coordinates.RhinoCorners =
                [
                    Model(coordinates.LonMin, coordinates.LatMax), Model(coordinates.LonMax, coordinates.LatMax),
                    Model(coordinates.LonMax, coordinates.LatMin), Model(coordinates.LonMin, coordinates.LatMin),
                ];
                tiles.Add(new Tile { X = wrapped, Y = y, Coordinates = coordinates });
            }
        }
        return tiles;
    }

    /// <summary>Fetches and decodes one tile into BGRA pixels, uploaded on the next draw.</summary>
    private static async Task LoadTileAsync(TextureService service, Tile tile, TextureService.TextureMode mode,
        string apiKey, CancellationToken token)
    {
        try
        {
            string path = await service.FetchTileAsync(tile.X, tile.Y, Zoom, mode, Constants.TempMapTilesCache, apiKey, token);
            if (path == null || token.IsCancellationRequested)
                return;
            using var decoded = SKBitmap.Decode(path);
            using var bgra = decoded?.Copy(SKColorType.Bgra8888);
            if (bgra == null)
                return;
            tile.Pending = new PendingTexture { Pixels = bgra.Bytes, Width = bgra.Width, Height = bgra.Height };
            RhinoApp.InvokeOnUiThread(() => RhinoDoc.ActiveDoc?.Views.Redraw());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            RhinoApp.InvokeOnUiThread(() => RhinoApp.WriteLine($"syrarix: map tile {Zoom}/{tile.X}/{tile.Y}: {ex.Message}"));
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>The model-space shift of a drag in progress (document units).</summary>
    private Vector3d DragOffset()
    {
        if (!PreviewOrigin.IsValid)
            return Vector3d.Zero;
        var committed = _transformer.OriginPoint;
        var shift = Core.Helpers.ApplyProjectNorthRotation(
            new Core.Geometry.Vector3d(committed.X - PreviewOrigin.X, committed.Y - PreviewOrigin.Y, 0),
            _transformer.ProjectNorthDegrees);
        double toDocument = ExtensionMethods.ConvertMetersToDocumentUnitsOrDefault(1.0);
        return new Vector3d(shift.X * toDocument, shift.Y * toDocument, 0);
    }

    private List<Tile> Tiles()
    {
        bool empty;
        lock (_lock)
            empty = _tiles.Count == 0;
        // The first frame after the map is switched on loads it.
        if (empty)
            Update();
        lock (_lock)
            return _tiles.ToList();
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        Vector3d offset = DragOffset();
        foreach (Tile tile in Tiles())
            e.IncludeBoundingBox(new BoundingBox(tile.Coordinates.RhinoCorners.Select(p => p + offset)));
    }

    protected override void PreDrawObjects(DrawEventArgs e)
    {
        List<Tile> tiles = Tiles();
        if (!GLWrapper.Initialized)
            GLWrapper.Initialize();
        if (!GLWrapper.IsAvailable || tiles.Count == 0)
            return;

        foreach (Tile tile in tiles)
        {
            if (tile.Pending is PendingTexture pending)
            {
                tile.Buffers.UpdateTexture(pending.Pixels, pending.Width, pending.Height);
                tile.Pending = null;
            }
        }

        float opacity = (float)((SyrarixData.GlobalSettings?.MapSettings?.Opacity.CurrentValue ?? 100) / 100.0);
        Vector3d offset = DragOffset();
        using var state = new OpenGLStateScope(true);
        GLWrapper.glUseProgram(0);
        GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
        GLWrapper.glLoadMatrixf(e.Display.GetOpenGLCameraToClip());
        GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
        GLWrapper.glLoadMatrixf(e.Display.GetOpenGLWorldToCamera(true));
        GLWrapper.glEnable(GLWrapper.GL_DEPTH_TEST);
        GLWrapper.glDepthFunc(GLWrapper.GL_LEQUAL);
        GLWrapper.glDepthMask(0);
        // Pushed back so geometry lying on the ground plane draws over the map.
        GLWrapper.glEnable(GLWrapper.GL_POLYGON_OFFSET_FILL);
        GLWrapper.glPolygonOffset(1.0f, 1.0f);
        GLWrapper.glEnable(GLWrapper.GL_BLEND);
        GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
        GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
        GLWrapper.glColor4f(1f, 1f, 1f, opacity);

        foreach (Tile tile in tiles)
        {
            if (tile.Buffers.TextureId == 0)
                continue;
            Point3d[] corners = tile.Coordinates.RhinoCorners;
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, tile.Buffers.TextureId);
            GLWrapper.glBegin(GLWrapper.GL_QUADS);
            // Tile images run from the north-west corner, which is texture row 0.
            float[] u = [0f, 1f, 1f, 0f], v = [0f, 0f, 1f, 1f];
            for (int i = 0; i < 4; i++)
            {
                Point3d p = corners[i] + offset;
                GLWrapper.glTexCoord2f(u[i], v[i]);
                GLWrapper.glVertex3f((float)p.X, (float)p.Y, (float)p.Z);
            }
            GLWrapper.glEnd();
        }
        GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
    }
}
