using syrarix.Core.Geometry;
using syrarix.Core.Geolocation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace syrarix.Core.GIS.CityJson;

/// <summary>
/// Parses CityJSON files (v1.x) and extracts building geometry as CoreMesh objects.
/// </summary>
public static class CityJsonParser
{
    /// <summary>
    /// Parse a CityJSON file and return buildings as CoreMesh objects.
    /// Only returns CityObjects with type "Building" or "BuildingPart".
    /// </summary>
    public static List<CoreMesh> ParseBuildings(
        string json,
        CoordinateTransformer transformer = null,
        double metersToDoc = 1.0,
        string preferredLod = "2")
    {
        // Returns an empty list rather than throwing when the document has no CityObjects or no
        // vertex array; malformed JSON still throws from the deserializer.
        var root = JsonConvert.DeserializeObject<CityJsonRoot>(json);
        if (root?.CityObjects == null || root.Vertices == null)
            return new List<CoreMesh>();

        // Decompress vertices
        var worldVerts = DecompressVertices(root);

        var meshes = new List<CoreMesh>();
        var buildingIds = new HashSet<string>();

        // First pass: identify Buildings (parents) — skip their BuildingParts to avoid double-counting.
        // CityJSON hierarchies: Building → BuildingPart. We only want one representation per physical object.
        foreach (var (id, obj) in root.CityObjects)
        {
            // Any object with a BuildingPart child counts, not only Buildings; the later check
            // only skips it when its own type is "Building".
            if (obj.Children?.Any(c => root.CityObjects.TryGetValue(c, out var child) && child.Type == "BuildingPart") == true)
                buildingIds.Add(id);
        }

        foreach (var (id, obj) in root.CityObjects)
        {
            // Every other CityObject type is ignored, so children that are not BuildingParts
            // contribute nothing; their parent keeps its own geometry.
            if (obj.Type != "Building" && obj.Type != "BuildingPart")
                continue;

            // If this is a Building with children, skip — we'll get geometry from children.
            if (obj.Type == "Building" && buildingIds.Contains(id))
                continue;

            if (obj.Geometry == null || obj.Geometry.Count == 0)
                continue;

            // Yields null only when the geometry list is empty, which the check above already
            // excludes; the null test is a guard.
            var geom = SelectGeometry(obj.Geometry, preferredLod);
            if (geom == null) continue;

            // Extract triangles
            var (triVerts, triIndices) = ExtractTriangles(geom, worldVerts, transformer, metersToDoc);
            // Unsupported geometry types and surfaces that were all rejected during triangulation
            // leave both arrays empty, so the object is dropped.
            if (triVerts == null || triVerts.Length == 0 || triIndices == null || triIndices.Length == 0)
                continue;

            // Build BBox from vertices
            var bbox = ComputeBBox(triVerts);

            // Create CoreMesh
            IntPtr pMesh;
            // The vertex array is pinned so its address stays valid for the native call; the
            // handle is freed in the finally block even if the call throws.
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(triVerts, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                // Counts are passed as vertices and triangles, so both lengths are divided by
                // three.
                pMesh = NativeMethods.CreateMeshFromRhinoFormat(
                    handle.AddrOfPinnedObject(),
                    triVerts.Length / 3,
                    triIndices,
                    triIndices.Length / 3,
                    bbox);
            }
            finally
            {
                handle.Free();
            }

            // A null native mesh skips this object without aborting the rest of the file.
            if (pMesh == IntPtr.Zero) continue;

            // Post-process: weld, unify normals, outward normals, compute normals
            NativeMethods.WeldVertices(pMesh, 0.001f);
            NativeMethods.UnifyNormals(pMesh);
            NativeMethods.EnsureOutwardNormals(pMesh);
            NativeMethods.ComputeNormals(pMesh);

            var coreMesh = new CoreMesh(pMesh);

            // Store metadata
            coreMesh.Metadata["CityJsonId"] = id;
            coreMesh.Metadata["Type"] = obj.Type;
            if (geom.Lod != null)
                coreMesh.Metadata["LoD"] = geom.Lod;

            // Store selected attributes
            if (obj.Attributes != null)
            {
                // Attribute values are stored as strings; a JSON null attribute is stored as a
                // null entry, not omitted.
                if (obj.Attributes.TryGetValue("roofType", out var roofType))
                    coreMesh.Metadata["RoofType"] = roofType?.ToString();
                if (obj.Attributes.TryGetValue("measuredHeight", out var height))
                    coreMesh.Metadata["Height"] = height?.ToString();
            }

            meshes.Add(coreMesh);
        }

        return meshes;
    }

    /// <summary>
    /// Parse a CityJSON file from disk.
    /// </summary>
    public static List<CoreMesh> ParseFile(
        string filePath,
        CoordinateTransformer transformer = null,
        double metersToDoc = 1.0,
        string preferredLod = "2")
    {
        var json = System.IO.File.ReadAllText(filePath);
        return ParseBuildings(json, transformer, metersToDoc, preferredLod);
    }

    // ========================================================================
    // Private helpers
    // ========================================================================

    /// <summary>
    /// Decompresses CityJSON quantized vertices to world coordinates.
    /// </summary>
    private static double[][] DecompressVertices(CityJsonRoot root)
    {
        var transform = root.Transform;
        var rawVerts = root.Vertices;
        var result = new double[rawVerts.Count][];

        // A missing transform means the vertices are already real coordinates: scale 1 and
        // translate 0 leave them unchanged, e.g. raw 1500 with scale 0.001 and translate 84000
        // gives 84001.5.
        double sx = transform?.Scale?[0] ?? 1.0;
        double sy = transform?.Scale?[1] ?? 1.0;
        double sz = transform?.Scale?[2] ?? 1.0;
        double tx = transform?.Translate?[0] ?? 0.0;
        double ty = transform?.Translate?[1] ?? 0.0;
        double tz = transform?.Translate?[2] ?? 0.0;

        for (int i = 0; i < rawVerts.Count; i++)
        {
            // Each raw vertex must have at least three components, otherwise indexing throws.
            var v = rawVerts[i];
            result[i] = new double[]
            {
                v[0] * sx + tx,
                v[1] * sy + ty,
                v[2] * sz + tz
            };
        }

        return result;
    }

    /// <summary>
    /// Select the best geometry representation. Prefer the requested LoD,
    /// fall back to the highest available LoD.
    /// </summary>
    private static CityGeometry SelectGeometry(List<CityGeometry> geometries, string preferredLod)
    {
        // The match is exact string equality, so "2" does not match "2.2".
        var preferred = geometries.FirstOrDefault(g => g.Lod == preferredLod);
        if (preferred != null) return preferred;

        // Fall back to highest LoD numerically
        return geometries
            .OrderByDescending(g => ParseLod(g.Lod))
            .FirstOrDefault();
    }

    private static double ParseLod(string lod)
    {
        if (string.IsNullOrEmpty(lod)) return 0;
        // The invariant culture keeps "2.2" parsing as 2.2 on machines whose locale uses a comma
        // decimal separator.
        if (double.TryParse(lod, System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.InvariantCulture, out var val))
            return val;
        return 0;
    }

    /// <summary>
    /// Extract triangulated mesh data from CityGeometry boundaries.
    /// </summary>
    private static (float[] vertices, int[] indices) ExtractTriangles(
        CityGeometry geom,
        double[][] worldVerts,
        CoordinateTransformer transformer,
        double metersToDoc)
    {
        // Collect all vertex indices referenced by faces
        var usedVerts = new Dictionary<int, int>(); // origIdx → flatIdx
        // Only vertices that the faces reference are copied, in order of first use, so the output
        // indices are compact and start at 0.
        var flatVerts = new List<float>();
        var indices = new List<int>();

        // Helper to get or add vertex
        int GetOrAddVertex(int origIdx)
        {
            if (usedVerts.TryGetValue(origIdx, out var flatIdx))
                return flatIdx;

            flatIdx = flatVerts.Count / 3; // vertex index = position in flat list / 3
            usedVerts[origIdx] = flatIdx;

            var wv = worldVerts[origIdx];
            double wx, wy, wz;
            // With a transformer, x and y are treated as geographic coordinates and projected to
            // UTM; z is kept as is.
            if (transformer != null)
            {
                // Convert from lat/lon to UTM meters
                var utm = CoordinateTransformer.GeographicToUtm(wv[0], wv[1], transformer);
                wx = utm.X;
                wy = utm.Y;
                wz = wv[2];
            }
            else
            {
                wx = wv[0];
                wy = wv[1];
                wz = wv[2];
            }

            // Scaling to document units is done in double before the narrowing to float to limit
            // precision loss.
            flatVerts.Add((float)(wx * metersToDoc));
            flatVerts.Add((float)(wy * metersToDoc));
            flatVerts.Add((float)(wz * metersToDoc));

            return flatIdx;
        }

        var boundaries = geom.Boundaries;
        if (boundaries == null) return (null, null);

        // Any other geometry type, such as MultiSolid or point and line types, yields empty
        // arrays.
        if (geom.Type == "MultiSurface")
        {
            // MultiSurface: [[ring0_outer, ring1_hole, ...], [...], ...]
            // Each element is a list of 3D surfaces
            foreach (var surface in boundaries)
            {
                TriangulateSurface(surface, worldVerts, GetOrAddVertex, indices);
            }
        }
        else if (geom.Type == "Solid")
        {
            // Solid: [[[ring...]], [[ring...]], ...] — shell → surfaces
            foreach (var shell in boundaries)
            {
                foreach (var surface in shell)
                {
                    TriangulateSurface(surface, worldVerts, GetOrAddVertex, indices);
                }
            }
        }
        else if (geom.Type == "CompositeSolid")
        {
            // CompositeSolid: [[[ring...]], [[ring...]], ...] — multiple solids
            foreach (var solid in boundaries)
            {
                foreach (var shell in solid)
                {
                    foreach (var surface in shell)
                    {
                        TriangulateSurface(surface, worldVerts, GetOrAddVertex, indices);
                    }
                }
            }
        }

        return (flatVerts.ToArray(), indices.ToArray());
    }

    /// <summary>
    /// Triangulate a single surface (list of vertex indices with optional holes).
    /// </summary>
    private static void TriangulateSurface(
        JToken surface,
        double[][] worldVerts,
        Func<int, int> getOrAddVertex,
        List<int> indices)
    {
        if (surface == null || !surface.HasValues)
            return;

        // Each surface: [[outerRing], [innerRing1], [innerRing2], ...]
        var outerRing = surface[0];
        if (outerRing == null) return;

        var outerIndices = new List<int>();
        foreach (var v in outerRing)
        {
            int vi = v.Value<int>();
            // A single out-of-range index drops the whole surface rather than dropping only that
            // vertex.
            if (vi < 0 || vi >= worldVerts.Length) return;
            outerIndices.Add(vi);
        }

        // Fewer than three outer vertices cannot enclose an area.
        if (outerIndices.Count < 3) return;

        // Collect holes
        var holes = new List<int>();      // flat list of hole vertex indices
        var holeCounts = new List<int>(); // vertex count of each hole

        for (int i = 1; i < surface.Count(); i++)
        {
            var holeRing = surface[i];
            if (holeRing != null && holeRing.HasValues)
            {
                int vertexCount = 0;
                foreach (var hv in holeRing)
                {
                    int hi = hv.Value<int>();
                    if (hi < 0 || hi >= worldVerts.Length) return;
                    holes.Add(hi);
                    vertexCount++;
                }
                // A hole with fewer than three vertices is removed from the flat list so that
                // counts and vertices stay aligned.
                if (vertexCount >= 3)
                    holeCounts.Add(vertexCount);
                else
                    holes.RemoveRange(holes.Count - vertexCount, vertexCount); // remove degenerate hole
            }
        }

        int nOuter = outerIndices.Count;
        int nHoleRings = holeCounts.Count;

        // Fast path: no holes and exactly 3 vertices — triangle, skip native call
        if (nOuter == 3 && nHoleRings == 0)
        {
            indices.Add(getOrAddVertex(outerIndices[0]));
            indices.Add(getOrAddVertex(outerIndices[1]));
            indices.Add(getOrAddVertex(outerIndices[2]));
            return;
        }

        // Compute centroid of outer ring
        double cx = 0, cy = 0, cz = 0;
        // Centering on the outer ring's centroid keeps the float offsets small; world or UTM
        // coordinates around 10^6 would lose about a tenth of a unit in float precision.
        for (int i = 0; i < nOuter; i++)
        {
            var wv = worldVerts[outerIndices[i]];
            cx += wv[0];
            cy += wv[1];
            cz += wv[2];
        }
        cx /= nOuter;
        cy /= nOuter;
        cz /= nOuter;

        // Build flat vertex arrays for native call, centered at origin
        var outer3dFlat = new float[nOuter * 3];
        for (int i = 0; i < nOuter; i++)
        {
            var wv = worldVerts[outerIndices[i]];
            outer3dFlat[i * 3]     = (float)(wv[0] - cx);
            outer3dFlat[i * 3 + 1] = (float)(wv[1] - cy);
            outer3dFlat[i * 3 + 2] = (float)(wv[2] - cz);
        }

        float[] hole3dFlat = null;
        int[] holeCountsArr = null;
        if (nHoleRings > 0)
        {
            hole3dFlat = new float[holes.Count * 3];
            for (int i = 0; i < holes.Count; i++)
            {
                var wv = worldVerts[holes[i]];
                hole3dFlat[i * 3]     = (float)(wv[0] - cx);
                hole3dFlat[i * 3 + 1] = (float)(wv[1] - cy);
                hole3dFlat[i * 3 + 2] = (float)(wv[2] - cz);
            }
            holeCountsArr = holeCounts.ToArray();
        }

        // Allocated size: outer + holes + 2 extra vertices per hole ring
        int outIndices = (nOuter + holes.Count + 2 * nHoleRings) * 3;
        var outIdx = new int[outIndices];

        int nTriIndices = NativeMethods.TriangulateSurface3D(
            outer3dFlat, nOuter,
            hole3dFlat, holeCountsArr, nHoleRings,
            outIdx, outIndices);

        // A zero, negative, or oversized result from the native call drops the surface.
        if (nTriIndices <= 0 || nTriIndices > outIdx.Length) return;

        // outIdx already indexes into the pre-concatenated [outer + holes] array
        var ringVertexRefs = new List<int>(outerIndices);
        ringVertexRefs.AddRange(holes);

        // All indices are validated before any are appended, so a bad result never leaves a
        // partial triangle in the shared list.
        for (int ti = 0; ti < nTriIndices; ti++)
        {
            if (outIdx[ti] < 0 || outIdx[ti] >= ringVertexRefs.Count) return;
        }

        for (int ti = 0; ti < nTriIndices; ti++)
        {
            indices.Add(getOrAddVertex(ringVertexRefs[outIdx[ti]]));
        }
    }

    /// <summary>
    /// Compute axis-aligned bounding box from a flat float[] of vertex coordinates.
    /// </summary>
    private static BoundingBox ComputeBBox(float[] verts)
    {
        BoundingBox bbox = new BoundingBox();
        // Starting from extreme values makes the first vertex set both min and max; an empty array
        // would leave an inverted box, but the caller skips empty meshes.
        bbox.Min = new Vector3f { X = float.MaxValue, Y = float.MaxValue, Z = float.MaxValue };
        bbox.Max = new Vector3f { X = float.MinValue, Y = float.MinValue, Z = float.MinValue };

        int vertCount = verts.Length / 3;
        for (int i = 0; i < vertCount; i++)
        {
            float x = verts[i * 3];
            float y = verts[i * 3 + 1];
            float z = verts[i * 3 + 2];

            if (x < bbox.Min.X) bbox.Min = new Vector3f { X = x, Y = bbox.Min.Y, Z = bbox.Min.Z };
            if (y < bbox.Min.Y) bbox.Min = new Vector3f { X = bbox.Min.X, Y = y, Z = bbox.Min.Z };
            if (z < bbox.Min.Z) bbox.Min = new Vector3f { X = bbox.Min.X, Y = bbox.Min.Y, Z = z };

            if (x > bbox.Max.X) bbox.Max = new Vector3f { X = x, Y = bbox.Max.Y, Z = bbox.Max.Z };
            if (y > bbox.Max.Y) bbox.Max = new Vector3f { X = bbox.Max.X, Y = y, Z = bbox.Max.Z };
            if (z > bbox.Max.Z) bbox.Max = new Vector3f { X = bbox.Max.X, Y = bbox.Max.Y, Z = z };
        }

        return bbox;
    }
}
