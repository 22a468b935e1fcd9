using System.Buffers.Binary;
using System.Globalization;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using syrarix.Core.GIS.Providers;

namespace syrarix.Core.GIS;

/// <summary>
/// Reads local elevation models into terrain meshes: GeoTIFF rasters (georeferenced by their
/// tie point and pixel scale, in the CRS their GeoKeys name) and XYZ text grids (in the import's
/// projected CRS).
/// </summary>
public static class LocalDemImporter
{
    private const ushort TagModelPixelScale = 33550;
    private const ushort TagModelTiepoint = 33922;
    private const ushort TagGeoKeyDirectory = 34735;
    private const ushort GeoKeyProjectedCsType = 3072;

    public static bool IsSupportedFile(string path)
    {
        var ext = Path.GetExtension(path ?? string.Empty).ToLowerInvariant();
        return ext is ".tif" or ".tiff" or ".xyz";
    }

    /// <summary>The projected CRS a GeoTIFF's ProjectedCSTypeGeoKey names; false for other files.</summary>
    public static bool TryGetProjectedCoordinateReferenceSystem(string path, out CoordinateReferenceSystemInfo projection)
    {
        projection = null!;
        try
        {
            if (!IsSupportedFile(path) || Path.GetExtension(path).ToLowerInvariant() == ".xyz" || !File.Exists(path))
                return false;
            var tags = ReadTiffTags(File.ReadAllBytes(path));
            return tags.TryGetValue(TagGeoKeyDirectory, out var keys) && GeoKey(keys, GeoKeyProjectedCsType) is int epsg
                && CoordinateReferenceSystemCatalog.TryGetProjected(epsg, out projection);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or IndexOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>One terrain mesh per readable file, in document units; unreadable files are logged and skipped.</summary>
    public static List<CoreMesh> ReadAsCoreMeshes(
        IReadOnlyList<string> paths, CoordinateTransformer transformer, double metersToDoc,
        Action<string>? logger = null, CancellationToken ct = default)
    {
        var meshes = new List<CoreMesh>();
        foreach (var path in paths ?? Array.Empty<string>())
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var mesh = Path.GetExtension(path).ToLowerInvariant() == ".xyz"
                    ? ReadXyz(path, transformer, metersToDoc)
                    : ReadGeoTiff(path, transformer, metersToDoc);
                if (mesh == null)
                    logger?.Invoke($"Local DEM '{Path.GetFileName(path)}': no elevation grid could be read.");
                else
                    meshes.Add(mesh);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or IndexOutOfRangeException or UnauthorizedAccessException)
            {
                logger?.Invoke($"Local DEM '{Path.GetFileName(path)}' failed: {ex.Message}");
            }
        }
        return meshes;
    }

    private static CoreMesh? ReadGeoTiff(string path, CoordinateTransformer transformer, double metersToDoc)
    {
        var data = File.ReadAllBytes(path);
        var tags = ReadTiffTags(data);
        if (!tags.TryGetValue(TagModelPixelScale, out var scale) || !tags.TryGetValue(TagModelTiepoint, out var tie))
            throw new InvalidDataException("the GeoTIFF has no tie point or pixel scale");
        var grid = CoreMesh.DecodeGeoTiffElevations(data, out int w, out int h);
        if (grid == null || w < 2 || h < 2) return null;
        CoordinateTransformer? source = null;
        if (tags.TryGetValue(TagGeoKeyDirectory, out var keys) && GeoKey(keys, GeoKeyProjectedCsType) is int epsg
            && CoordinateReferenceSystemCatalog.TryGetProjected(epsg, out var crs))
        {
            source = new CoordinateTransformer();
            source.UpdateCoordinateReferenceSystem(crs);
        }
        // Pixel centres: the tie point gives the raster's outer corner.
        double west = tie[3] - tie[0] * scale[0] + scale[0] / 2, north = tie[4] + tie[1] * scale[1] - scale[1] / 2;
        return Mesh(grid, w, h, west, north, scale[0], scale[1], source ?? transformer, transformer, metersToDoc);
    }

    private static CoreMesh? ReadXyz(string path, CoordinateTransformer transformer, double metersToDoc)
    {
        var data = File.ReadAllBytes(path);
        double res = XyzResolution(File.ReadLines(path));
        if (!(res > 0)) throw new InvalidDataException("the XYZ points do not lie on a regular grid");
        var grid = CoreMesh.DecodeXyzElevations(data, res, out int w, out int h, out double east, out double north);
        if (grid == null || w < 2 || h < 2) return null;
        return Mesh(grid, w, h, east, north, res, res, transformer, transformer, metersToDoc);
    }

    /// <summary>The grid spacing: the smallest step between neighbouring x values of one row.</summary>
    private static double XyzResolution(IEnumerable<string> lines)
    {
        double best = double.MaxValue, lastX = double.NaN, lastY = double.NaN;
        int count = 0;
        foreach (var line in lines)
        {
            var f = line.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 3 || !double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) continue;
            if (y == lastY && Math.Abs(x - lastX) > 1e-9) best = Math.Min(best, Math.Abs(x - lastX));
            lastX = x; lastY = y;
            if (++count > 100000) break;
        }
        return best == double.MaxValue ? 0 : best;
    }

    /// <summary>The grid as a terrain mesh, its corner samples carried from the file's CRS into model space.</summary>
    private static CoreMesh? Mesh(float[] grid, int w, int h, double west, double north, double dx, double dy,
        CoordinateTransformer source, CoordinateTransformer target, double metersToDoc)
    {
        double east = west + (w - 1) * dx, south = north - (h - 1) * dy;
        var corners = new List<double>();
        foreach (var (x, y) in new[] { (west, north), (east, north), (west, south), (east, south) })
        {
            var model = target.WorldToModel(source.ProjectedToWorld(new Vector3d(x, y, 0)));
            corners.Add(model.X);
            corners.Add(model.Y);
        }
        float maxError = TerrainSimplifySettings.MaxError > 0f ? TerrainSimplifySettings.MaxError : 0.05f;
        return CoreMesh.SimplifyTerrainGrid(grid, w, h, corners.ToArray(), metersToDoc, maxError, true);
    }

    private static int? GeoKey(double[] keys, int id)
    {
        // header: version, revision, minor, key count; then four shorts a key
        for (int i = 4; i + 3 < keys.Length; i += 4)
            if ((int)keys[i] == id && (int)keys[i + 1] == 0) return (int)keys[i + 3];
        return null;
    }

    /// <summary>The numeric tags of a TIFF's first image, as doubles.</summary>
    private static Dictionary<ushort, double[]> ReadTiffTags(byte[] d)
    {
        if (d.Length < 8) throw new InvalidDataException("not a TIFF file");
        bool le = d[0] == (byte)'I';
        ushort U16(int o) => le ? BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o)) : BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(o));
        uint U32(int o) => le ? BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o)) : BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(o));
        double F64(int o) => BitConverter.Int64BitsToDouble(le ? BinaryPrimitives.ReadInt64LittleEndian(d.AsSpan(o)) : BinaryPrimitives.ReadInt64BigEndian(d.AsSpan(o)));
        if (U16(2) != 42) throw new InvalidDataException("not a TIFF file");
        int ifd = (int)U32(4);
        var tags = new Dictionary<ushort, double[]>();
        int n = U16(ifd);
        for (int i = 0; i < n; i++)
        {
            int e = ifd + 2 + 12 * i;
            ushort tag = U16(e), type = U16(e + 2);
            int count = (int)U32(e + 4);
            int size = type switch { 3 => 2, 4 => 4, 12 => 8, _ => 0 };
            if (size == 0) continue;
            int at = size * count <= 4 ? e + 8 : (int)U32(e + 8);
            var values = new double[count];
            for (int k = 0; k < count; k++)
                values[k] = type switch { 3 => U16(at + 2 * k), 4 => U32(at + 4 * k), _ => F64(at + 8 * k) };
            tags[tag] = values;
        }
        return tags;
    }
}
