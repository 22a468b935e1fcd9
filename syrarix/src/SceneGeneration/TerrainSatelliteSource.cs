using System;
using System.IO;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace syrarix.SceneGeneration;

/// <summary>
/// Resolution of the satellite imagery of a generated terrain: the image file path recorded
/// on the object ("TexturePath_Satellite") and the (S,T) planes re-fitted by least squares
/// from the (S,T) &lt;-&gt; plan (x,y) correspondence carried by the mesh's texture coordinates.
/// </summary>
internal static class TerrainSatelliteSource
{
    /// <summary>The terrain's own record of the image gathered for it during generation.</summary>
    private const string SatellitePathKey = "TexturePath_Satellite";

    /// <summary>
    /// Resolves the establishment parameters of a terrain object. Fails with a user-facing
    /// reason when the terrain has no baked image or the image file has gone missing.
    /// </summary>
    public static bool TryResolve(
        RhinoObject source, out string imagePath, out float[] planeS, out float[] planeT, out string reason)
    {
        imagePath = null;
        planeS = planeT = null;
        reason = null;

        if (source is null)
        {
            reason = "the terrain object is not in the document";
            return false;
        }

        // The image path is read from the object's attributes, not from the mesh geometry.
        var userDictionary = source.Attributes.UserDictionary;
        if (userDictionary is null || !userDictionary.ContainsKey(SatellitePathKey))
        {
            reason = "no satellite image was fetched for this terrain";
            return false;
        }

        imagePath = userDictionary.GetString(SatellitePathKey);
        if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
        {
            reason = "the satellite image file is missing";
            return false;
        }

        // Needs at least three vertices and one UV pair per vertex, since the fit pairs vertex i
        // with texture coordinate i.
        if (source.Geometry is not Mesh mesh || mesh.Vertices.Count < 3 ||
            mesh.TextureCoordinates.Count != mesh.Vertices.Count)
        {
            reason = "the terrain mesh carries no texture coordinates";
            return false;
        }

        if (!FitPlanes(mesh, out planeS, out planeT, out reason))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Fits the planes S = plane[0]*x + plane[1]*y + plane[3] (plane[2] is zero) and likewise T
    /// to the mesh's own (x,y) → (u,v) correspondence by ordinary least squares (2x2 normal
    /// equations, closed form).
    /// </summary>
    private static bool FitPlanes(Mesh mesh, out float[] planeS, out float[] planeT, out string reason)
    {
        planeS = planeT = null;
        reason = null;

        var vertices = mesh.Vertices.ToPoint3fArray();
        // Flat array of interleaved u,v values, so vertex i maps to indices 2i and 2i+1.
        var texCoords = mesh.TextureCoordinates.ToFloatArray();
        int n = vertices.Length;

        // Fit around the centred coordinates to keep the normal equations well conditioned.
        double cx = 0, cy = 0;
        for (int i = 0; i < n; i++)
        {
            cx += vertices[i].X;
            cy += vertices[i].Y;
        }

        cx /= n;
        cy /= n;

        // Only the 2x2 block of the normal equations is built; with centred x,y the sums of x and
        // y are zero, so the constant term separates out as the mean of u or v.
        double sxx = 0, sxy = 0, syy = 0;
        double bu1 = 0, bu2 = 0, bu3 = 0, bv1 = 0, bv2 = 0, bv3 = 0;
        for (int i = 0; i < n; i++)
        {
            double x = vertices[i].X - cx, y = vertices[i].Y - cy;
            double au = texCoords[2 * i], av = texCoords[2 * i + 1];
            sxx += x * x;
            sxy += x * y;
            syy += y * y;
            bu1 += x * au;
            bu2 += y * au;
            bu3 += au;
            bv1 += x * av;
            bv2 += y * av;
            bv3 += av;
        }

        double det = sxx * syy - sxy * sxy;
        // A near-zero determinant means the plan points lie close to a line, so x and y slopes
        // cannot be told apart. The threshold is relative to sxx*syy, with 1 as a floor for tiny
        // meshes.
        if (det <= 1e-9 * Math.Max(1.0, sxx * syy))
        {
            reason = "the terrain mesh is too narrow to fit the image mapping";
            return false;
        }

        // Solve the two 2x2 systems.
        double pSx = (bu1 * syy - bu2 * sxy) / det;
        double pSy = (bu2 * sxx - bu1 * sxy) / det;
        double pTx = (bv1 * syy - bv2 * sxy) / det;
        double pTy = (bv2 * sxx - bv1 * sxy) / det;

        // Converts the centred fit back to world coordinates: c = mean(u) − px·cx − py·cy.
        double constS = bu3 / n - pSx * cx - pSy * cy;
        double constT = bv3 / n - pTx * cx - pTy * cy;

        planeS = new[] {(float)pSx, (float)pSy, 0f, (float)constS};
        planeT = new[] {(float)pTx, (float)pTy, 0f, (float)constT};
        return true;
    }
}
