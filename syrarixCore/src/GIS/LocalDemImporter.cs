using System.Buffers.Binary;
using System.Globalization;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using syrarix.Core.GIS.Providers;

namespace syrarix.Core.GIS;

/// <summary>
/// Terrain from elevation files on disk: GeoTIFF rasters (.tif, .tiff) and ASCII XYZ grids
/// (.asc), decoded by the shared terrain decoders and meshed through
/// <see cref="CoreMesh.SimplifyTerrainGrid"/> like the downloaded terrain.
/// </summary>
public static class LocalDemImporter
{
    private const ushort TagGeoKeyDirectory = 34735;
    private const ushort ProjectedCrsGeoKey = 3072;
    private const ushort UserDefinedGeoKeyValue = 32767;

    private static readonly string[] GeoTiffExtensions = [".tif", ".tiff"];
    private static readonly string[] XyzExtensions = [".asc"];

    public static bool IsSupportedFile(string path) =>
        IsGeoTiff(path) || XyzExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private static bool IsGeoTiff(string path) =>
        GeoTiffExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The projected CRS a GeoTIFF names in its ProjectedCSTypeGeoKey, when the catalogue knows
    /// it. Files without one (XYZ grids, user-defined systems) and unreadable files give false.
    /// </summary>
    public static bool TryGetProjectedCoordinateReferenceSystem(string path, out CoordinateReferenceSystemInfo projection)
    {
        projection = null!;
        if (!IsGeoTiff(path))
            return false;
        int? epsg;
        try
        {
            using var stream = File.OpenRead(path);
            epsg = ReadProjectedEpsgCode(stream);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        return epsg.HasValue && CoordinateReferenceSystemCatalog.TryGetProjected(epsg.Value, out projection);
    }

    /// <summary>
    /// One terrain mesh per readable file, placed through the transformer. A file without its own
    /// CRS is taken to be in the output projection when one is given, else its coordinates are
    /// used as model metres.
    /// </summary>
    public static List<CoreMesh> ReadAsCoreMeshes(
        IReadOnlyList<string> paths,
        CoordinateTransformer transformer,
        double metersToDoc,
        int? outputProjectionEpsgCode,
        Action<string>? logger = null,
        Action<int, int>? onProgress = null,
        CancellationToken ct = default)
    {
        var meshes = new List<CoreMesh>();
        for (int i = 0; i < paths.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            string path = paths[i];
            string name = Path.GetFileName(path);
            var mesh = IsSupportedFile(path) && File.Exists(path)
                ? ReadFile(path, name, transformer, metersToDoc, outputProjectionEpsgCode, logger)
                : null;
            if (mesh != null)
                meshes.Add(mesh);
            else
                logger?.Invoke($"{name}: no terrain read");
            onProgress?.Invoke(i + 1, paths.Count);
        }
        return meshes;
    }

    private static CoreMesh? ReadFile(string path, string name, CoordinateTransformer transformer,
        double metersToDoc, int? outputProjectionEpsgCode, Action<string>? logger)
    {
        byte[] data = File.ReadAllBytes(path);
        float[]? grid;
        int width, height;
        double west, north, pixelSize;
        if (IsGeoTiff(path))
        {
            if (!HongKongTerrainProvider.TryReadPlacement(data, out width, out height, out west, out north, out pixelSize))
            {
                logger?.Invoke($"{name}: no GeoTIFF placement (pixel scale and tie point)");
                return null;
            }
            grid = CoreMesh.DecodeGeoTiffElevations(data, out int decodedWidth, out int decodedHeight);
            if (grid != null && (decodedWidth != width || decodedHeight != height))
                grid = null;
        }
        else
        {
            pixelSize = EstimateXyzSpacing(data);
            grid = null;
            width = height = 0;
            west = north = 0;
            if (pixelSize > 0)
            {
                grid = CoreMesh.DecodeXyzElevations(data, pixelSize, out width, out height, out west, out double southEdge);
                // The decoder's origin is the grid's south-west corner; its rows run from the north.
                north = southEdge + height * pixelSize;
            }
        }

        if (grid == null || width < 2 || height < 2)
        {
            logger?.Invoke($"{name}: elevations could not be decoded");
            return null;
        }

        CoordinateReferenceSystemInfo? source = null;
        if (TryGetProjectedCoordinateReferenceSystem(path, out var own))
            source = own;
        else if (outputProjectionEpsgCode.HasValue &&
                 CoordinateReferenceSystemCatalog.TryGetProjected(outputProjectionEpsgCode.Value, out var output))
            source = output;

        double east = west + width * pixelSize;
        double south = north - height * pixelSize;
        (double X, double Y)[] rawCorners = [(west, north), (east, north), (west, south), (east, south)];
        var corners = new double[8];
        var geographic = new (double Lon, double Lat)[4];
        CoordinateTransformer? sourceTransformer = null;
        if (source != null)
        {
            sourceTransformer = new CoordinateTransformer();
            sourceTransformer.UpdateCoordinateReferenceSystem(source);
            logger?.Invoke($"{name}: EPSG:{source.EpsgCode} {source.Name}");
        }
        else
        {
            logger?.Invoke($"{name}: no CRS found; importing raw coordinates.");
        }

        for (int c = 0; c < 4; c++)
        {
            Vector3d model;
            if (sourceTransformer != null)
            {
                // Source units to metres, then through longitude/latitude into the target frame.
                double unit = sourceTransformer.ProjectedUnitMetersPerUnit;
                var world = sourceTransformer.ProjectedToWorld(new Vector3d(rawCorners[c].X * unit, rawCorners[c].Y * unit, 0));
                geographic[c] = (world.X, world.Y);
                model = CoordinateTransformer.GeographicToUtm(world.X, world.Y, transformer);
            }
            else
            {
                model = new Vector3d(rawCorners[c].X, rawCorners[c].Y, 0);
            }
            corners[2 * c] = model.X;
            corners[2 * c + 1] = model.Y;
        }

        float tolerance = TerrainSimplifySettings.MaxError;
        if (tolerance <= 0f) tolerance = 0.05f;
        var mesh = CoreMesh.SimplifyTerrainGrid(grid, width, height, corners, metersToDoc, tolerance, true);
        if (mesh == null)
            return null;

        var inv = CultureInfo.InvariantCulture;
        if (sourceTransformer != null)
        {
            string[] keys = ["Nw", "Ne", "Sw", "Se"];
            for (int c = 0; c < 4; c++)
            {
                mesh.Metadata[$"Terrain{keys[c]}Lon"] = geographic[c].Lon.ToString(inv);
                mesh.Metadata[$"Terrain{keys[c]}Lat"] = geographic[c].Lat.ToString(inv);
            }
        }
        mesh.Metadata["GridWidth"] = width.ToString(inv);
        mesh.Metadata["GridHeight"] = height.ToString(inv);
        return mesh;
    }

    /// <summary>
    /// Grid spacing of an XYZ file: the smallest step between neighbouring X values of its first
    /// lines, which run along a row.
    /// </summary>
    private static double EstimateXyzSpacing(byte[] data)
    {
        using var reader = new StreamReader(new MemoryStream(data, writable: false));
        double spacing = double.MaxValue;
        double? previousX = null;
        for (int i = 0; i < 1000 && reader.ReadLine() is { } line; i++)
        {
            var fields = line.Split([' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 3 || !double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x))
                continue;
            if (previousX.HasValue && Math.Abs(x - previousX.Value) > 1e-9)
                spacing = Math.Min(spacing, Math.Abs(x - previousX.Value));
            previousX = x;
        }
        return spacing == double.MaxValue ? 0 : spacing;
    }

    /// <summary>
    /// The ProjectedCSTypeGeoKey of a little-endian GeoTIFF's first directory, read without
    /// loading the raster. User-defined systems give null.
    /// </summary>
    private static int? ReadProjectedEpsgCode(Stream stream)
    {
        var header = new byte[8];
        if (stream.Read(header, 0, 8) != 8 || header[0] != (byte)'I' || header[1] != (byte)'I' ||
            BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2)) != 42)
            return null;
        stream.Position = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
        var countBytes = new byte[2];
        if (stream.Read(countBytes, 0, 2) != 2)
            return null;
        var entries = new byte[BinaryPrimitives.ReadUInt16LittleEndian(countBytes) * 12];
        if (stream.Read(entries, 0, entries.Length) != entries.Length)
            return null;
        for (int pos = 0; pos < entries.Length; pos += 12)
        {
            if (BinaryPrimitives.ReadUInt16LittleEndian(entries.AsSpan(pos)) != TagGeoKeyDirectory)
                continue;
            // SHORT values; the directory (four header shorts plus four per key) is always longer
            // than the four inline bytes, so the value field is its offset.
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(pos + 4));
            stream.Position = BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(pos + 8));
            var keys = new byte[count * 2];
            if (count < 4 || stream.Read(keys, 0, keys.Length) != keys.Length)
                return null;
            int keyCount = BinaryPrimitives.ReadUInt16LittleEndian(keys.AsSpan(6));
            for (int k = 0; k < keyCount && 8 + k * 8 + 8 <= keys.Length; k++)
            {
                var key = keys.AsSpan(8 + k * 8);
                ushort value = BinaryPrimitives.ReadUInt16LittleEndian(key[6..]);
                // A tag location of 0 keeps the value in the entry itself.
                if (BinaryPrimitives.ReadUInt16LittleEndian(key) == ProjectedCrsGeoKey &&
                    BinaryPrimitives.ReadUInt16LittleEndian(key[2..]) == 0 &&
                    value > 0 && value != UserDefinedGeoKeyValue)
                    return value;
            }
            return null;
        }
        return null;
    }
}
