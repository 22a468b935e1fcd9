/*
 * Reads CityGML from a stream and turns each Building or BuildingPart element into a triangulated
 * CoreMesh, with x/y reprojected to UTM and scaled to document units. ParseBuildings walks the XML
 * with a forward-only reader and loads one building subtree at a time. Each subtree goes through
 * CollectPolygons, then the optional bounding-box filter, then TriangulateBuilding. The source CRS
 * comes from the options, else from the first Envelope srsName seen, else from the first srsName
 * inside a building. Once chosen it is kept for the rest of the document. EpsgCoordinateTransform
 * wraps ProjNet to turn source pairs into WGS84 lon/lat for that reprojection, and also maps WGS84
 * back to the source CRS.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using syrarix.Core.GIS.CityGml;
using syrarix.Core.GIS.Providers;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace syrarix.Core.GIS.CityGml;

/// <summary>
/// Streams CityGML building instances and yields triangulated <see cref="CoreMesh"/> objects
/// in document-local UTM meters. Source coordinates are converted to WGS84 before
/// <see cref="CoordinateTransformer.GeographicToUtm"/> reprojection.
/// </summary>
internal static class CityGmlParser
{
    /// <summary>
    /// A DOCTYPE in the input makes the reader throw XmlException, and no external resources are
    /// resolved. IgnoreWhitespace keeps pure-whitespace nodes out of the element walk.
    /// </summary>
    private static readonly XmlReaderSettings ReaderSettings = new()
    {
        IgnoreComments = true,
        IgnoreWhitespace = true,
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
    };

    /// <summary>
    /// Returns the meshes in document order. Throws ArgumentNullException for a null stream, null
    /// options or a null options.Transformer. Throws OperationCanceledException when ct is
    /// cancelled, and InvalidOperationException when the chosen EPSG code is unknown to ProjNet.
    /// </summary>
    public static List<CoreMesh> ParseBuildings(
        Stream xmlStream,
        CityGmlParseOptions options,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(xmlStream);
        ArgumentNullException.ThrowIfNull(options);
        if (options.Transformer == null) throw new ArgumentNullException(nameof(options.Transformer));

        var list = new List<CoreMesh>();

        // A positive SourceEpsg wins over any srsName in the document; zero or less means detect
        // it from the XML.
        EpsgCoordinateTransform? crs = null;
        if (options.SourceEpsg > 0)
            crs = CreateCrs(options.SourceEpsg, options);

        using var reader = XmlReader.Create(xmlStream, ReaderSettings);
        while (reader.Read())
        {
            ct.ThrowIfCancellationRequested();
            if (reader.NodeType != XmlNodeType.Element) continue;

            // Only Envelopes seen by the outer loop count here. An Envelope inside a building
            // subtree is consumed by ReadSubtree and reaches the CRS only through FirstSrsName.
            if (crs == null && string.Equals(reader.LocalName, "Envelope", StringComparison.Ordinal)
                && EpsgCoordinateTransform.TryParseEpsgCode(reader.GetAttribute("srsName"), out int envEpsg)
                && envEpsg > 0)
            {
                crs = CreateCrs(envEpsg, options);
            }

            if (!IsBuildingElement(reader.LocalName)) continue;

            // ReadSubtree takes the whole building, nested BuildingPart elements included, so a
            // part inside a Building becomes part of that Building's mesh and is not emitted
            // separately. When the subtree reader closes, the outer reader is left on the
            // building's end tag.
            using var sub = reader.ReadSubtree();
            XElement? el;
            try
            {
                el = XElement.Load(sub);
            }
            catch (Exception ex)
            {
                options.Logger?.Invoke($"CityGML: skipped malformed building ({ex.Message})");
                continue;
            }

            // Falls back to the first non-empty srsName anywhere in this building, the building
            // element itself included.
            if (crs == null && EpsgCoordinateTransform.TryParseEpsgCode(FirstSrsName(el), out int elEpsg) && elEpsg > 0)
                crs = CreateCrs(elEpsg, options);

            // crs is never reset once set, so reaching this point means no building has been
            // accepted yet and the returned list is empty.
            if (crs == null)
            {
                options.Logger?.Invoke("CityGML: no EPSG srsName found; cannot transform buildings");
                return list;
            }

            // ParseBuildingElement returns null for buildings with no usable polygons, buildings
            // outside the query box, or buildings that yield no triangle, so these are dropped
            // silently.
            var mesh = ParseBuildingElement(el, crs, options);
            if (mesh != null) list.Add(mesh);
        }

        return list;
    }

    /// <summary>
    /// Reports the first Envelope in the document. epsg stays 0 when its srsName has no EPSG code,
    /// and the result then depends only on the corner parse. Malformed XML and I/O errors give
    /// false; other exceptions pass through.
    /// </summary>
    public static bool TryReadEnvelope(
        Stream xmlStream,
        out int epsg,
        out double minX,
        out double minY,
        out double maxX,
        out double maxY)
    {
        epsg = 0;
        minX = minY = maxX = maxY = 0;

        if (xmlStream == null) return false;

        try
        {
            using var reader = XmlReader.Create(xmlStream, ReaderSettings);
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element) continue;
                if (!string.Equals(reader.LocalName, "Envelope", StringComparison.Ordinal)) continue;

                EpsgCoordinateTransform.TryParseEpsgCode(reader.GetAttribute("srsName"), out epsg);
                using var sub = reader.ReadSubtree();
                var env = XElement.Load(sub);
                return TryParseEnvelope(env, out minX, out minY, out maxX, out maxY);
            }
        }
        catch (XmlException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Reads up to peekBytes from the caller's stream and advances its position by that much
    /// without rewinding. It then looks for the Envelope in that prefix only. An Envelope cut off
    /// by the byte limit ends in an XmlException and so returns false.
    /// </summary>
    public static bool TryPeekEnvelope(
        Stream xmlStream,
        int peekBytes,
        out int epsg,
        out double minX,
        out double minY,
        out double maxX,
        out double maxY)
    {
        epsg = 0;
        minX = minY = maxX = maxY = 0;
        if (xmlStream == null || peekBytes <= 0) return false;

        var buffer = new byte[peekBytes];
        int total = 0;
        // Stream.Read may return fewer bytes than asked, so it loops until the buffer is full or
        // the stream reports end (0).
        while (total < buffer.Length)
        {
            int n = xmlStream.Read(buffer, total, buffer.Length - total);
            if (n == 0) break;
            total += n;
        }

        if (total == 0) return false;

        using var ms = new MemoryStream(buffer, 0, total, writable: false);
        return TryReadEnvelope(ms, out epsg, out minX, out minY, out maxX, out maxY);
    }

    /// <summary>
    /// Key for welding vertices: each source coordinate is scaled by 10,000 and rounded, so points
    /// closer than half of 0.0001 source units on every axis merge. Example: x = 123456.78912 gives
    /// 1234567891.2, which rounds to 1234567891.
    /// </summary>
    internal static (long X, long Y, long Z) QuantizeSourceVertex(double x, double y, double z) =>
        ((long)Math.Round(x * 10000d),
            (long)Math.Round(y * 10000d),
            (long)Math.Round(z * 10000d));

    /// <summary>
    /// The LuxembourgInspire3034 option turns on the axis-swap correction whatever EPSG code is
    /// passed.
    /// </summary>
    private static EpsgCoordinateTransform CreateCrs(int epsg, CityGmlParseOptions? options) =>
        EpsgCoordinateTransform.Create(
            epsg,
            options is { LuxembourgInspire3034: true });

    /// <summary>
    /// Matches local names only, so the namespace prefix or CityGML version of the element does not
    /// matter.
    /// </summary>
    internal static bool IsBuildingElement(string localName) =>
        string.Equals(localName, "Building", StringComparison.Ordinal)
        || string.Equals(localName, "BuildingPart", StringComparison.Ordinal);

    /// <summary>
    /// Returns null when no ring with three or more vertices is found, or when the query box
    /// excludes the building.
    /// </summary>
    private static CoreMesh? ParseBuildingElement(
        XElement building,
        EpsgCoordinateTransform crs,
        CityGmlParseOptions options)
    {
        var polygons = new List<List<double[]>>();
        CollectPolygons(building, polygons);
        if (polygons.Count == 0) return null;

        // The filter compares raw source coordinates (first and second value of each vertex)
        // against the box before any reprojection, with inclusive bounds. One vertex inside is
        // enough to keep the whole building.
        if (options.QueryProjected is { } query
            && !AnyVertexInside(polygons, query.Item1, query.Item2, query.Item3, query.Item4))
        {
            return null;
        }

        return TriangulateBuilding(polygons, crs, options.Transformer, options.MetersToDoc);
    }

    /// <summary>
    /// When any thematic surface (wall, roof, ground and so on) exists under the building, only
    /// polygons beneath such surfaces are used, and other geometry such as a solid's own polygons
    /// is ignored. Otherwise every polygon in the subtree is used.
    /// </summary>
    private static void CollectPolygons(XElement root, List<List<double[]>> polygons)
    {
        if (HasThematicSurface(root))
        {
            foreach (var surface in root.Descendants())
            {
                if (!IsThematicSurface(surface.Name.LocalName)) continue;
                CollectPolygonElements(surface, polygons);
            }

            return;
        }

        CollectPolygonElements(root, polygons);
    }

    /// <summary>
    /// Each Polygon or PolygonPatch becomes one packed entry. Its LinearRings are taken in document
    /// order, and the first kept ring is later treated as the exterior.
    /// </summary>
    private static void CollectPolygonElements(XElement root, List<List<double[]>> polygons)
    {
        foreach (var el in root.Descendants())
        {
            if (!IsPolygonElement(el.Name.LocalName)) continue;
            // Polygon elements with no child elements (attributes only) carry no rings and are
            // skipped.
            if (!el.Elements().Any()) continue;

            var rings = new List<List<double[]>>();
            foreach (var d in el.Descendants())
            {
                if (!string.Equals(d.Name.LocalName, "LinearRing", StringComparison.Ordinal)) continue;
                var ring = ReadRing(d);
                if (ring != null && ring.Count >= 3) rings.Add(ring);
            }

            // A polygon whose rings all had fewer than three vertices adds nothing.
            if (rings.Count == 0) continue;
            polygons.Add(FlattenPolygon(rings));
        }
    }

    private static bool HasThematicSurface(XElement root)
    {
        foreach (var d in root.Descendants())
        {
            if (IsThematicSurface(d.Name.LocalName)) return true;
        }

        return false;
    }

    private static bool IsThematicSurface(string localName) =>
        string.Equals(localName, "GroundSurface", StringComparison.Ordinal)
        || string.Equals(localName, "WallSurface", StringComparison.Ordinal)
        || string.Equals(localName, "RoofSurface", StringComparison.Ordinal)
        || string.Equals(localName, "ClosureSurface", StringComparison.Ordinal)
        || string.Equals(localName, "OuterFloorSurface", StringComparison.Ordinal)
        || string.Equals(localName, "OuterCeilingSurface", StringComparison.Ordinal);

    private static bool IsPolygonElement(string localName) =>
        string.Equals(localName, "Polygon", StringComparison.Ordinal)
        || string.Equals(localName, "PolygonPatch", StringComparison.Ordinal);

    /// <summary>
    /// Packs several rings into one list with a null entry between consecutive rings, for example
    /// rings of 4 and 3 vertices become 4 points, null, 3 points. TriangulatePackedPolygon splits
    /// on these nulls and AnyVertexInside skips them.
    /// </summary>
    private static List<double[]> FlattenPolygon(List<List<double[]>> rings)
    {
        // Capacity is all vertices plus one slot per ring, which covers the ring count minus one
        // null separators.
        var flat = new List<double[]>(rings.Sum(r => r.Count) + rings.Count);
        for (int i = 0; i < rings.Count; i++)
        {
            if (i > 0) flat.Add(null!);
            flat.AddRange(rings[i]);
        }

        return flat;
    }

    /// <summary>
    /// Never returns null. A ring with no parsable positions comes back empty, and
    /// CollectPolygonElements drops it.
    /// </summary>
    private static List<double[]>? ReadRing(XElement linearRing)
    {
        var verts = new List<double[]>();
        foreach (var child in linearRing.Elements())
        {
            var name = child.Name.LocalName;
            if (string.Equals(name, "posList", StringComparison.Ordinal)
                || string.Equals(name, "posListType", StringComparison.Ordinal))
            {
                AppendPosList(child.Value, child.Attribute("srsDimension")?.Value, verts);
            }
            else if (string.Equals(name, "pos", StringComparison.Ordinal))
            {
                // A ring written as separate pos elements is appended one point per element, each
                // with its own srsDimension.
                AppendPosList(child.Value, child.Attribute("srsDimension")?.Value, verts);
            }
        }

        // GML rings repeat the first point at the end. Removing it means a closed triangle given
        // as 4 positions counts as 3 vertices.
        DropClosingDuplicate(verts);
        return verts;
    }

    /// <summary>
    /// Appends 3D points from a GML posList. When <c>srsDimension</c> is missing or invalid the
    /// dimension defaults to 3, unless the token count only divides by 2.
    /// </summary>
    internal static void AppendPosList(string text, string? srsDimensionAttr, List<double[]> verts)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // A null separator array makes Split break on any whitespace, including newlines between
        // coordinates.
        var tokens = text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);

        // Without a usable declaration, 8 tokens mean 4 two-dimensional points because 8 is not a
        // multiple of 3. But 12 tokens are always read as 4 three-dimensional points, even if they
        // were 6 planar ones.
        int dim = 3;
        if (int.TryParse(srsDimensionAttr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int declared)
            && declared is >= 2 and <= 3)
        {
            dim = declared;
        }
        else if (tokens.Length % 3 != 0 && tokens.Length % 2 == 0)
        {
            // No usable dimension but count is only divisible by 2 → planar ring.
            dim = 2;
        }

        // Trailing tokens that do not fill a whole point are ignored by the loop bound.
        if (tokens.Length < dim) return;

        for (int i = 0; i + dim - 1 < tokens.Length; i += dim)
        {
            if (!TryParseDouble(tokens[i], out double x)) continue;
            if (!TryParseDouble(tokens[i + 1], out double y)) continue;
            double z = 0;
            // A point with any unparsable coordinate is dropped whole, and the next point still
            // starts dim tokens later. Two-dimensional points get z = 0.
            if (dim >= 3 && !TryParseDouble(tokens[i + 2], out z)) continue;
            verts.Add(new[] { x, y, z });
        }
    }

    /// <summary>
    /// Compares the first and last vertex per axis with a 1e-7 tolerance and removes only the last
    /// one. Lists of fewer than two vertices are left as they are.
    /// </summary>
    private static void DropClosingDuplicate(List<double[]> verts)
    {
        if (verts.Count < 2) return;
        var first = verts[0];
        var last = verts[^1];
        if (Math.Abs(first[0] - last[0]) < 1e-7
            && Math.Abs(first[1] - last[1]) < 1e-7
            && Math.Abs(first[2] - last[2]) < 1e-7)
        {
            verts.RemoveAt(verts.Count - 1);
        }
    }

    private static bool AnyVertexInside(
        List<List<double[]>> polygons,
        double minX,
        double minY,
        double maxX,
        double maxY)
    {
        foreach (var ring in polygons)
        {
            foreach (var v in ring)
            {
                // Null = per-polygon interior-ring boundary marker (FlattenPolygon).
                if (v != null && v[0] >= minX && v[0] <= maxX && v[1] >= minY && v[1] <= maxY)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds one welded vertex buffer for the whole building, so corners shared by several
    /// polygons get a single index. Returns null unless at least three vertices and one triangle's
    /// worth of indices were produced.
    /// </summary>
    private static CoreMesh? TriangulateBuilding(
        List<List<double[]>> polygons,
        EpsgCoordinateTransform crs,
        CoordinateTransformer transformer,
        double metersToDoc)
    {
        var usedVerts = new Dictionary<(long X, long Y, long Z), int>();
        var flatVerts = new List<float>();
        var indices = new List<int>();

        // Gets the vertex index for a source point, adding it on first use. The first point to
        // claim a quantized key decides the stored position for every later point with the same
        // key.
        int Add(double[] src)
        {
            var key = QuantizeSourceVertex(src[0], src[1], src[2]);
            if (usedVerts.TryGetValue(key, out int existing)) return existing;

            // Only x and y are reprojected, via WGS84 to UTM. z keeps its source value and is only
            // scaled by metersToDoc, as the third float.
            crs.ToWgs84(src[0], src[1], out double lon, out double lat);
            var utm = CoordinateTransformer.GeographicToUtm(lon, lat, transformer);
            int idx = flatVerts.Count / 3;
            usedVerts[key] = idx;
            flatVerts.Add((float)(utm.X * metersToDoc));
            flatVerts.Add((float)(utm.Y * metersToDoc));
            flatVerts.Add((float)(src[2] * metersToDoc));
            return idx;
        }

        foreach (var packed in polygons)
            TriangulatePackedPolygon(packed, Add, indices);

        if (flatVerts.Count < 9 || indices.Count < 3) return null;
        return BuildingProviderGeometry.CreateMesh(flatVerts.ToArray(), indices.ToArray(), null);
    }

    /// <summary>
    /// Appends triangle indices for one packed polygon through getOrAdd. Degenerate input (no ring,
    /// or an exterior under three vertices) adds nothing.
    /// </summary>
    private static void TriangulatePackedPolygon(
        List<double[]> packed,
        Func<double[], int> getOrAdd,
        List<int> indices)
    {
        // Split packed rings (rings separated by null markers): exterior first, then holes.
        var rings = new List<List<double[]>>();
        List<double[]>? current = null;
        foreach (var v in packed)
        {
            if (v == null)
            {
                current = null;
                continue;
            }

            if (current == null)
            {
                current = new List<double[]>();
                rings.Add(current);
            }

            current.Add(v);
        }

        // Only an exterior ring with fewer than three vertices stops the polygon here. Short hole
        // rings are skipped further down.
        if (rings.Count == 0 || rings[0].Count < 3) return;

        var exterior = rings[0];
        if (rings.Count == 1 && exterior.Count == 3)
        {
            indices.Add(getOrAdd(exterior[0]));
            indices.Add(getOrAdd(exterior[1]));
            indices.Add(getOrAdd(exterior[2]));
            return;
        }

        // A hole-free quad is split along the 0-2 diagonal into (0,1,2) and (0,2,3) without
        // calling the native triangulator.
        if (rings.Count == 1 && exterior.Count == 4)
        {
            indices.Add(getOrAdd(exterior[0]));
            indices.Add(getOrAdd(exterior[1]));
            indices.Add(getOrAdd(exterior[2]));
            indices.Add(getOrAdd(exterior[0]));
            indices.Add(getOrAdd(exterior[2]));
            indices.Add(getOrAdd(exterior[3]));
            return;
        }

        // 3D surface triangulation using the native library, with vertices translated to a
        // local origin (centroid of the exterior ring).
        double cx = 0, cy = 0, cz = 0;
        foreach (var v in exterior)
        {
            cx += v[0];
            cy += v[1];
            cz += v[2];
        }

        cx /= exterior.Count;
        cy /= exterior.Count;
        cz /= exterior.Count;

        // Subtracting the centroid in double before the float cast keeps small local offsets.
        // Projected coordinates in the millions cast straight to float would keep only about
        // half-unit precision.
        var localOut = new float[exterior.Count * 3];
        for (int i = 0; i < exterior.Count; i++)
        {
            localOut[i * 3] = (float)(exterior[i][0] - cx);
            localOut[i * 3 + 1] = (float)(exterior[i][1] - cy);
            localOut[i * 3 + 2] = (float)(exterior[i][2] - cz);
        }

        float[]? localHoles = null;
        int[]? holeCounts = null;
        var holeVerts = new List<double[]>();
        if (rings.Count > 1)
        {
            var holeCountsList = new List<int>();
            for (int h = 1; h < rings.Count; h++)
            {
                // Hole rings under three vertices are left out of both holeCounts and holeVerts,
                // so the two stay aligned.
                if (rings[h].Count < 3) continue;
                holeCountsList.Add(rings[h].Count);
                holeVerts.AddRange(rings[h]);
            }

            if (holeVerts.Count > 0)
            {
                holeCounts = holeCountsList.ToArray();
                localHoles = new float[holeVerts.Count * 3];
                for (int i = 0; i < holeVerts.Count; i++)
                {
                    localHoles[i * 3] = (float)(holeVerts[i][0] - cx);
                    localHoles[i * 3 + 1] = (float)(holeVerts[i][1] - cy);
                    localHoles[i * 3 + 2] = (float)(holeVerts[i][2] - cz);
                }
            }
        }

        int totalVertsForBuffer = exterior.Count + holeVerts.Count;
        int holeCountForBuffer = holeCounts?.Length ?? 0;
        // Index buffer sized for exterior and hole vertices plus two extra per hole.
        var localTriangles = new int[Math.Max((totalVertsForBuffer + 2 * holeCountForBuffer) * 3, 3)];
        // Example of the buffer size: an exterior of 10 and one hole of 4 gives (14 + 2) * 3 = 48
        // slots. The return value is used as the number of index entries written, each an index
        // into the exterior-then-holes vertex order.
        int n3 = NativeMethods.TriangulateSurface3D(
            localOut,
            exterior.Count,
            localHoles,
            holeCounts,
            holeCountForBuffer,
            localTriangles,
            localTriangles.Length);
        // Zero or a negative result means the native call produced nothing, and the polygon adds
        // no triangles.
        if (n3 <= 0) return;

        // The local vertex array is exterior-then-holes; mapping a 3D triangle index back
        // to a source vertex must consult that combined order, not just the exterior.
        var sourceVerts = new List<double[]>(exterior);
        sourceVerts.AddRange(holeVerts);

        for (int i = 0; i < n3; i++)
        {
            int srcIdx = localTriangles[i];
            // An index outside the combined vertex list stops the mapping for this polygon at that
            // point.
            if (srcIdx < 0 || srcIdx >= sourceVerts.Count) return;
            indices.Add(getOrAdd(sourceVerts[srcIdx]));
        }
    }

    /// <summary>
    /// Takes the first two tokens of lowerCorner and upperCorner as x and y, so any third value is
    /// ignored. Swaps bounds given in reverse so that min is never greater than max. If an element
    /// repeats, the last one in document order wins.
    /// </summary>
    internal static bool TryParseEnvelope(
        XElement envelope,
        out double minX,
        out double minY,
        out double maxX,
        out double maxY)
    {
        minX = minY = maxX = maxY = 0;
        if (envelope == null) return false;

        string? lower = null;
        string? upper = null;
        foreach (var e in envelope.Descendants())
        {
            if (string.Equals(e.Name.LocalName, "lowerCorner", StringComparison.Ordinal))
                lower = e.Value;
            else if (string.Equals(e.Name.LocalName, "upperCorner", StringComparison.Ordinal))
                upper = e.Value;
        }

        if (string.IsNullOrWhiteSpace(lower) || string.IsNullOrWhiteSpace(upper)) return false;

        var lo = lower.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        var hi = upper.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        if (lo.Length < 2 || hi.Length < 2) return false;

        if (!TryParseDouble(lo[0], out minX) || !TryParseDouble(lo[1], out minY)
                                             || !TryParseDouble(hi[0], out maxX) ||
                                             !TryParseDouble(hi[1], out maxY))
            return false;

        if (minX > maxX) (minX, maxX) = (maxX, minX);
        if (minY > maxY) (minY, maxY) = (maxY, minY);
        return true;
    }

    /// <summary>
    /// Searches the element itself first, then its descendants in document order.
    /// </summary>
    private static string? FirstSrsName(XElement root)
    {
        foreach (var el in root.DescendantsAndSelf())
        {
            var attr = (string?)el.Attribute("srsName");
            if (!string.IsNullOrEmpty(attr)) return attr;
        }

        return null;
    }

    /// <summary>
    /// Invariant culture, so a comma is never read as a decimal separator whatever the thread
    /// culture.
    /// </summary>
    private static bool TryParseDouble(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}

/// <summary>
/// CityGML <c>srsName</c> / WFS CRS handling: EPSG parsing, pair-order heuristics, and
/// transforms via ProjNet.
/// </summary>
internal sealed class EpsgCoordinateTransform
{
    /// <summary>
    /// Takes the first EPSG code in the string, case-insensitive. Forms such as "EPSG:25832",
    /// "urn:ogc:def:crs:EPSG::25832" and ".../EPSG/0/25832" all give 25832.
    /// </summary>
    private static readonly Regex EpsgCodePattern = new(
        @"EPSG[:/]+(?:0/)?(\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // WKT1 WGS84 geographic coordinate system.
    private const string Wgs84Wkt =
        "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]";

    /// <summary>
    /// Null means the source is already WGS84 geographic (EPSG 4326), and ToWgs84 and FromWgs84
    /// pass values through unchanged.
    /// </summary>
    private readonly ICoordinateTransformation? _toWgs84;
    /// <summary>
    /// Transform from EPSG 2169 to WGS84, used only by the axis-swap correction.
    /// </summary>
    private readonly ICoordinateTransformation? _lurefToWgs84;
    private readonly bool _gmlNorthingEasting;
    private readonly bool _lurefAxisSwap;

    private EpsgCoordinateTransform(
        int epsg,
        ICoordinateTransformation? toWgs84,
        bool gmlNorthingEasting,
        ICoordinateTransformation? lurefToWgs84 = null,
        bool lurefAxisSwap = false)
    {
        Epsg = epsg;
        _toWgs84 = toWgs84;
        _gmlNorthingEasting = gmlNorthingEasting;
        _lurefToWgs84 = lurefToWgs84;
        // The swap is enabled only when its 2169 transform exists, so the helper methods can
        // assume it is not null.
        _lurefAxisSwap = lurefAxisSwap && lurefToWgs84 != null;
    }

    public int Epsg { get; }

    /// <summary>True for projections whose GML <c>pos</c> pairs are (N, E).</summary>
    public bool GmlNorthingEasting => _gmlNorthingEasting;

    /// <summary>ETRS89-LUREF swapped-axis workaround for Luxembourg datasets.</summary>
    public bool LurefAxisSwap => _lurefAxisSwap;

    public static EpsgCoordinateTransform Create(int epsg) => Create(epsg, lurefAxisSwap: false);

    public static EpsgCoordinateTransform Create(int epsg, bool lurefAxisSwap)
    {
        // For 4326 no ProjNet transform is built, and pairs are always read as (lon, lat) with no
        // swap.
        if (epsg == 4326)
            return new EpsgCoordinateTransform(4326, null, gmlNorthingEasting: false);

        // Unknown codes throw InvalidOperationException, which ParseBuildings does not catch.
        var projectedCs = ProjNet.SRID.Core.SRIDReader.GetCSbyID(epsg)
                          ?? throw new InvalidOperationException($"Unknown EPSG:{epsg}");
        var factory = new CoordinateSystemFactory();
        var wgs84Cs = factory.CreateFromWkt(Wgs84Wkt);

        var txFactory = new CoordinateTransformationFactory();
        var transform = txFactory.CreateFromCoordinateSystems(projectedCs, wgs84Cs);

        // For codes 2169, 3034 and 3035 the first value of a GML pair is treated as northing, so
        // ToWgs84 swaps the pair before transforming.
        bool northingEasting = epsg is 2169 or 3034 or 3035;
        ICoordinateTransformation? lurefTransform = null;
        // The 2169 transform is built whenever the swap is requested, whatever the main EPSG code
        // is.
        if (lurefAxisSwap)
        {
            var luref = ProjNet.SRID.Core.SRIDReader.GetCSbyID(2169)
                        ?? throw new InvalidOperationException("Unknown EPSG:2169");
            lurefTransform = txFactory.CreateFromCoordinateSystems(luref, wgs84Cs);
        }

        return new EpsgCoordinateTransform(
            epsg,
            transform,
            northingEasting,
            lurefTransform,
            lurefAxisSwap);
    }

    public static EpsgCoordinateTransform CreateLuxembourgInspire3034() => Create(3034, lurefAxisSwap: true);

    /// <summary>
    /// Returns false for null, blank or code-less input, and for a code of zero or one that
    /// overflows int. epsg is 0 in each of those cases.
    /// </summary>
    public static bool TryParseEpsgCode(string? srsName, out int epsg)
    {
        epsg = 0;
        if (string.IsNullOrWhiteSpace(srsName)) return false;
        var match = EpsgCodePattern.Match(srsName);
        if (!match.Success) return false;
        return int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out epsg)
               && epsg > 0;
    }

    /// <summary>Transforms source-CRS to geographic WGS84 degrees (lon, lat).</summary>
    public void ToWgs84(double x, double y, out double lon, out double lat)
    {
        // Order of steps: swap (N, E) pairs to (E, N), transform to WGS84, then apply the 2169
        // correction. FromWgs84 runs the same steps in reverse order.
        if (_gmlNorthingEasting)
            (x, y) = (y, x);

        if (_toWgs84 == null)
        {
            lon = x;
            lat = y;
            return;
        }

        var p = _toWgs84.MathTransform.Transform(new[] { x, y });
        lon = p[0];
        lat = p[1];

        // The correction works on the result of the main transform, not on the source values.
        if (_lurefAxisSwap)
            UndoLurefAxisSwap(ref lon, ref lat);
    }

    /// <summary>Transforms geographic WGS84 degrees to source projected/geographic CRS.</summary>
    public void FromWgs84(double lon, double lat, out double x, out double y)
    {
        // The 2169 correction runs first here so that the inverse of the main transform sees
        // adjusted lon/lat.
        if (_lurefAxisSwap)
            ApplyLurefAxisSwap(ref lon, ref lat);

        if (_toWgs84 == null)
        {
            x = lon;
            y = lat;
            return;
        }

        // The inverse transform is rebuilt on every call. This cost is repeated for each corner in
        // ProjectedBoundsOf.
        var inv = _toWgs84.MathTransform.Inverse();
        var p = inv.Transform(new[] { lon, lat });
        x = p[0];
        y = p[1];
        if (_gmlNorthingEasting)
            (x, y) = (y, x);
    }

    /// <summary>
    /// Maps WGS84 lon/lat back to 2169 coordinates, swaps those two values, and projects them
    /// forward to WGS84 again.
    /// </summary>
    private void UndoLurefAxisSwap(ref double lon, ref double lat)
    {
        var inv = _lurefToWgs84!.MathTransform.Inverse();
        var p = inv.Transform(new[] { lon, lat });
        var q = _lurefToWgs84.MathTransform.Transform(new[] { p[1], p[0] });
        lon = q[0];
        lat = q[1];
    }

    /// <summary>
    /// Uses the same round trip through 2169 with swapped values as UndoLurefAxisSwap.
    /// </summary>
    private void ApplyLurefAxisSwap(ref double lon, ref double lat)
    {
        var inv = _lurefToWgs84!.MathTransform.Inverse();
        var p = inv.Transform(new[] { lon, lat });
        var q = _lurefToWgs84.MathTransform.Transform(new[] { p[1], p[0] });
        lon = q[0];
        lat = q[1];
    }

    /// <summary>Axis-aligned source-CRS bounds covering a lon/lat AABB (all four corners).</summary>
    public (double MinX, double MinY, double MaxX, double MaxY) ProjectedBoundsOf(
        double minLat,
        double minLon,
        double maxLat,
        double maxLon)
    {
        // Parameters arrive latitude first, but FromWgs84 takes (lon, lat). The result is in
        // source axis order, so it is swapped for northing-first codes. Only the four corners are
        // transformed, and the box is the min/max of those four points.
        FromWgs84(minLon, minLat, out double x0, out double y0);
        FromWgs84(minLon, maxLat, out double x1, out double y1);
        FromWgs84(maxLon, minLat, out double x2, out double y2);
        FromWgs84(maxLon, maxLat, out double x3, out double y3);
        return (
            Math.Min(Math.Min(x0, x1), Math.Min(x2, x3)),
            Math.Min(Math.Min(y0, y1), Math.Min(y2, y3)),
            Math.Max(Math.Max(x0, x1), Math.Max(x2, x3)),
            Math.Max(Math.Max(y0, y1), Math.Max(y2, y3)));
    }

    /// <summary>Geodesic lon/lat bounds of a source-CRS AABB (corners in source axis order).</summary>
    public BoundingBoxGeo LonLatBoundsOf(double minX, double minY, double maxX, double maxY)
    {
        // Corners are passed in source axis order. BoundingBoxGeo is built latitude first, as
        // (minLat, minLon, maxLat, maxLon).
        ToWgs84(minX, minY, out double lon0, out double lat0);
        ToWgs84(minX, maxY, out double lon1, out double lat1);
        ToWgs84(maxX, minY, out double lon2, out double lat2);
        ToWgs84(maxX, maxY, out double lon3, out double lat3);

        double minLon = Math.Min(Math.Min(lon0, lon1), Math.Min(lon2, lon3));
        double maxLon = Math.Max(Math.Max(lon0, lon1), Math.Max(lon2, lon3));
        double minLat = Math.Min(Math.Min(lat0, lat1), Math.Min(lat2, lat3));
        double maxLat = Math.Max(Math.Max(lat0, lat1), Math.Max(lat2, lat3));
        return new BoundingBoxGeo(minLat, minLon, maxLat, maxLon);
    }
}
