/*
 * Checks geographic helpers: sun vectors and UTC offsets, transformations between
 * longitude/latitude, projected coordinate systems and model space, coordinate-system catalogue
 * lookups, tree import from survey CSV and map tags, and the Lerc2 raster decoder. World points
 * are Vector3d with X as longitude and Y as latitude. Lerc2 writes a minimal header so that each
 * decoder test can append hand-built block data, and the tests trace raw, constant and bit-stuffed
 * blocks to their pixel values.
 */
using syrarix.Core.GIS;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using syrarix.Core.Tabular;
using syrarix.Data;
using CoreHelpers = syrarix.Core.Helpers;

namespace syrarix.Tests.Core;

public class GeoTests
{
    [Fact]
    public void SunPositions_FollowTheSiteClock()
    {
        // Berlin at 13:00 CEST on the June solstice: the sun is high in the south, about 61°.
        var sun = CoreHelpers.GenerateSunVectorAtTime(52.52, 13.40, 6, 21, 13);
        Assert.InRange(Math.Asin(sun.Z) * 180 / Math.PI, 59.5, 62);
        Assert.True(sun.Y < 0);
        // At the equator at the March equinox, 12:00 UTC on the prime meridian, it is nearly overhead.
        Assert.True(CoreHelpers.CalculateSunVector(0, 0, new DateTime(2024, 3, 20, 12, 0, 0, DateTimeKind.Utc)).Z > 0.99f);
        // At 23:00 UTC the sun is below Berlin's horizon, and Z is reported as exactly 0 rather
        // than negative.
        Assert.Equal(0f, CoreHelpers.CalculateSunVector(52.52, 13.40, new DateTime(2024, 6, 21, 23, 0, 0, DateTimeKind.Utc)).Z);

        // Berlin in June is +2 with summer time and +1 in standard time. New York in June is -4.
        // Tokyo in January is +9.
        Assert.Equal(2, Helpers.FindTimeDifferenceToUTCTime(52.52, 13.40, 6, 21, 12));
        Assert.Equal(1, Helpers.FindTimeDifferenceToUTCTime(52.52, 13.40, 6, 21, 12, syrarix.Core.SolarTimeMode.LocalStandardTime));
        Assert.Equal(-4, Helpers.FindTimeDifferenceToUTCTime(40.71, -74.0, 6, 21, 12));
        Assert.Equal(9, Helpers.FindTimeDifferenceToUTCTime(35.68, 139.69, 1, 10, 12));
    }

    [Fact]
    public void CrsTransforms_ProjectToUtmAndModelAndBack()
    {
        var transformer = new CoordinateTransformer();
        transformer.UpdateUtmSettings(33, true);
        // Zone 33 north has its central meridian at 15°E. On the equator that maps to easting
        // 500000 and northing 0.
        var centralMeridian = transformer.WorldToProjected(new Vector3d(15, 0, 0));
        Assert.Equal(500000, centralMeridian.X, 3);
        Assert.Equal(0, centralMeridian.Y, 3);

        // The origin is stored in projected coordinates, so model coordinates are measured from
        // the site.
        transformer.OriginPoint = transformer.WorldToProjected(new Vector3d(13.40, 52.52, 0));
        transformer.ProjectNorthDegrees = 30;
        // 0.001° of latitude north of the origin is 111 m along true north, turned by project north.
        var model = transformer.WorldToModel(new Vector3d(13.40, 52.521, 0));
        Assert.Equal(111.3, Math.Sqrt(model.X * model.X + model.Y * model.Y), 0);
        // sin 30° = 0.5, so a point due north turned by a 30° project north has X ≈ 0.5 × 111.3.
        Assert.Equal(Math.Sin(Math.PI / 6), model.X / 111.3, 1);   // turned the way sun vectors are
        var back = transformer.ModelToWorld(model);
        // The round trip returns the latitude and longitude to 8 decimals.
        Assert.Equal(52.521, back.Y, 8);
        Assert.Equal(13.40, back.X, 8);

        // A US state plane in survey feet reports its unit; projected values stay in metres.
        Assert.True(CoordinateReferenceSystemCatalog.TryGetProjected(2263, out var newYork));
        var feet = new CoordinateTransformer();
        feet.UpdateCoordinateReferenceSystem(newYork);
        // One US survey foot is 1200/3937 m ≈ 0.3048006 m.
        Assert.Equal(0.3048006, feet.ProjectedUnitMetersPerUnit, 6);
        var liberty = feet.ProjectedToWorld(feet.WorldToProjected(new Vector3d(-74.0445, 40.6892, 0)));
        Assert.Equal(40.6892, liberty.Y, 6);

        // 4326 is geographic, so the lookup fails, and whatever it left in the out value is
        // refused with ArgumentException.
        Assert.False(CoordinateReferenceSystemCatalog.TryGetProjected(4326, out var geographic));
        Assert.Throws<ArgumentException>(() => feet.UpdateCoordinateReferenceSystem(geographic!));
        // Northern-hemisphere UTM codes are 32600 plus the zone: 32600 + 33.
        Assert.Equal(32633, CoordinateReferenceSystemCatalog.GetAutoUtmEpsgCode(52.52, 13.40));
        Assert.Contains(CoordinateReferenceSystemCatalog.Search("rd new", 52.1, 5.1), c => c.EpsgCode == 28992);
    }

    [Fact]
    public void CrsPresets_OfAKansasSiteHoldOnlyKansasStatePlanes()
    {
        // A point in central Kansas.
        var codes = CoordinateReferenceSystemCatalog.GetRecommendedPresets(38.5, -98.0).Select(c => c.EpsgCode).ToList();
        Assert.Contains(6466, codes);          // NAD83(2011) / Kansas North
        Assert.DoesNotContain(6410, codes);    // NAD83(2011) / Arkansas North
    }

    [Fact]
    public void TreeSurvey_ImportsGeographicRowsIntoTheModel()
    {
        // A unique temporary file name keeps runs apart. The finally block deletes the file.
        string csv = Path.Combine(Path.GetTempPath(), $"trees-{Guid.NewGuid():N}.csv");
        File.WriteAllLines(csv, new[]
        {
            "id,latitude,longitude,height,crown",
            "1,52.52,13.40,15,8",
            "2,52.5205,13.40,10,6",
            "3,,,5,3",
        });
        try
        {
            var table = DelimitedTableReader.ReadSample(csv);
            // The plan is suggested from the header row, with the site's latitude and longitude
            // given.
            var plan = TreeSurveyReader.CreateSuggestedPlan(table, 52.52, 13.40);
            Assert.Equal(TreeSurveyPositionMode.GeographicColumns, plan.PositionMode);

            var transformer = new CoordinateTransformer();
            transformer.UpdateUtmSettings(33, true);
            transformer.OriginPoint = transformer.WorldToProjected(new Vector3d(13.40, 52.52, 0));
            // 1000 model units per metre: 15 m becomes 15000 and 8 m becomes 8000.
            var trees = TreeSurveyReader.ReadTrees(plan, transformer, 1000);

            Assert.Equal(2, trees.Count);                       // the row without coordinates is skipped
            // The first tree sits on the origin, so X is 0.
            Assert.Equal(0, trees[0].X, 3);
            // 0.0005° of latitude ≈ 55.6 m, and in model units that is 55 600 / 1000.
            Assert.Equal(55.6, trees[1].Y / 1000, 1);
            Assert.Equal(15000, trees[0].Parameters.Height, 3);
            Assert.Equal(8000, trees[0].Parameters.CrownWidth, 3);
            // Each tree gets its own seed.
            Assert.NotEqual(trees[0].Parameters.Seed, trees[1].Parameters.Seed);
        }
        finally
        {
            File.Delete(csv);
        }
    }

    [Fact]
    public void OsmTreeTags_SetSizeAndCrownShape()
    {
        var feature = new GeoJsonFeature
        {
            Type = "Feature",
            Properties = new Dictionary<string, object> { ["id"] = "42", ["height"] = "20 m", ["diameter_crown"] = "9", ["leaf_type"] = "needleleaved" },
        };
        var tree = syrarix.Core.GIS.Providers.OsmTreeProcessor.GetTreeParameters(feature)!.Value;
        // "20 m" is read with its unit.
        Assert.InRange(tree.Height, 18, 22);                  // ±10 % variation seeded by the id
        Assert.Equal(9, tree.CrownWidth);
        // needleleaved gives a conical crown.
        Assert.Equal(CrownStyle.Conical, tree.CrownStyle);
        // The variation is repeatable: the same feature gives the same height twice.
        Assert.Equal(tree.Height, syrarix.Core.GIS.Providers.OsmTreeProcessor.GetTreeParameters(feature)!.Value.Height);
        // A feature without properties gives no tree.
        Assert.Null(syrarix.Core.GIS.Providers.OsmTreeProcessor.GetTreeParameters(new GeoJsonFeature()));
    }

    private static byte[] Lerc2(int width, int height, Action<BinaryWriter> blocks)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // Six-byte signature, then header fields in the order the decoder reads them.
        writer.Write("Lerc2 "u8.ToArray());
        writer.Write(3);                  // version
        writer.Write(0u);                 // checksum
        writer.Write(height);
        writer.Write(width);
        writer.Write(width * height);     // valid pixels
        writer.Write(8);                  // micro block size
        writer.Write(0);                  // blob size
        writer.Write(4);                  // float
        writer.Write(0.01);               // max z error
        writer.Write(0.0);
        writer.Write(100.0);
        writer.Write(0);                  // no mask
        blocks(writer);
        return stream.ToArray();
    }

    [Fact]
    public void Lerc_DecodesRawAndConstantBlocks()
    {
        // Block type 0 stores raw floats. A 2 × 2 raster fits one 8-pixel block.
        var raw = LercDecoder.Decode(Lerc2(2, 2, w => { w.Write((byte)0); foreach (float v in new[] { 1f, 2f, 3f, 4f }) w.Write(v); }));
        Assert.Equal(new[] { 1f, 2f, 3f, 4f }, raw.Pixels.ResultPixels);

        // A 10 × 3 raster spans two 8-pixel blocks across; each is constant.
        var constant = LercDecoder.Decode(Lerc2(10, 3, w => { w.Write((byte)3); w.Write(7f); w.Write((byte)3); w.Write(9f); }));
        // Index 7 is column 7 of row 0 (first block). 2 × 10 + 9 = 29 is column 9 of row 2 (second
        // block).
        Assert.Equal(7f, constant.Pixels.ResultPixels[7]);
        Assert.Equal(9f, constant.Pixels.ResultPixels[2 * 10 + 9]);

        // A wrong signature is NotSupportedException. Three bytes, too short for a header, are
        // ArgumentException.
        Assert.Throws<NotSupportedException>(() => LercDecoder.Decode("NotALerc!!xx"u8.ToArray()));
        Assert.Throws<ArgumentException>(() => LercDecoder.Decode(new byte[3]));
    }

    [Fact]
    public void Lerc_DecodesBitStuffedBlocksToTheirHeights()
    {
        // A 10 × 1 raster: eight 5-bit values (5 packed bytes, not a whole word), then a constant
        // block. Bits run high to low through little-endian words; the last word keeps its high bytes.
        uint[] values = { 0, 3, 7, 12, 20, 25, 30, 31 };
        // 8 × 5 = 40 bits need two 32-bit words.
        var words = new uint[2];
        int pos = 0;
        foreach (uint v in values)
            for (int b = 4; b >= 0; b--, pos++)
                words[pos / 32] |= ((v >> b) & 1) << (31 - pos % 32);
        // 40 bits = 5 bytes: all four bytes of word 0, then byte 3 of word 1, its high byte in
        // little-endian order.
        byte[] packed = [.. BitConverter.GetBytes(words[0]), BitConverter.GetBytes(words[1])[3]];
        // Block type 1 is bit-stuffed: 5 bits per value, offset 10, the packed bytes, then a
        // constant block of 9.
        var lerc = LercDecoder.Decode(Lerc2(10, 1, w => { w.Write((byte)1); w.Write((byte)5); w.Write(10f); w.Write(packed); w.Write((byte)3); w.Write(9f); }));

        float[] z = lerc.Pixels.ResultPixels;
        for (int i = 0; i < values.Length; i++)
            Assert.Equal(10 + values[i] * 0.02, z[i], 3);   // offset + value × 2 × max z error
        // Columns 8 and 9 come from the constant block.
        Assert.Equal(new[] { 9f, 9f }, z[8..]);
    }
}
