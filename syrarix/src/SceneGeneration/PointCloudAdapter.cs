/*
 * Reads and writes the display state of Rhino point clouds for the Syrarix point cloud features.
 * Selection summaries come from the point cloud geometry or, when an object carries asset metadata
 * in its attribute user dictionary, from that metadata. Summaries are cached per object id and
 * classification flag until a signature of count, colour and value flags, Z extents and asset path
 * changes. Appearance settings are stored as invariant-culture strings in the same attribute
 * dictionary: PersistAppearance writes them, TryReadPersistedAppearance parses them back, and
 * SetActiveAppearance persists before passing the settings to the display conduit and redrawing.
 * Objects left at the default RGB look with no asset metadata have their appearance keys removed
 * instead of written.
 */
namespace syrarix.SceneGeneration
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using Rhino;
    using Rhino.Collections;
    using Rhino.DocObjects;
    using Rhino.Geometry;
    using syrarix.Core.Geometry;
    using syrarix.Data.Interfaces;
    using syrarix.Data;
    using BoundingBox = Rhino.Geometry.BoundingBox;

    /// <summary>
    /// Adapts Rhino point cloud objects to the Syrarix point cloud adapter contract.
    /// </summary>
    public class PointCloudAdapter : IPointCloudAdapter
    {
        /// <summary>
        /// Point sizes are in meters. NormalizePointSize clamps them to 0.1–5.0 and substitutes 0.5
        /// for non-finite or non-positive input. A size equal to 0.5 is treated as the default and
        /// is not stored.
        /// </summary>
        private const double DefaultPointSizeMeters = 0.5;
        private const double MinPointSizeMeters = 0.1;
        private const double MaxPointSizeMeters = 5.0;
        /// <summary>
        /// Keys for the user dictionaries. Values are invariant-culture strings, so they parse back
        /// the same under any current culture. The classification counts key is read both from the
        /// attribute dictionary and from the point cloud geometry's own dictionary.
        /// </summary>
        private const string ClassificationCountsMetadataKey = "syrarix.pointCloud.classificationCounts";
        private const string DisplayModeMetadataKey = "syrarix.pointCloud.displayMode";
        private const string ElevationGradientMetadataKey = "syrarix.pointCloud.elevationGradient";
        private const string ClassColorsMetadataKey = "syrarix.pointCloud.classColors";
        private const string PrecisionSpacingMetadataKey = "syrarix.pointCloud.precisionSpacing";
        private const string PointSizeMetadataKey = "syrarix.pointCloud.pointSize";
        /// <summary>
        /// AttachAssetMetadata writes all asset keys together. A nonblank asset path on its own is
        /// enough for TryReadAssetMetadata to succeed.
        /// </summary>
        private const string AssetPathMetadataKey = "syrarix.pointCloud.assetPath";
        private const string AssetGuidMetadataKey = "syrarix.pointCloud.assetGuid";
        private const string AssetPointCountMetadataKey = "syrarix.pointCloud.assetPointCount";
        private const string AssetPageCountMetadataKey = "syrarix.pointCloud.assetPageCount";
        private const string AssetBoundsMetadataKey = "syrarix.pointCloud.assetBounds";
        /// <summary>
        /// Built summaries, keyed by object id and whether classifications were requested, so a
        /// summary built without classifications never stands in for one that needs them. An entry
        /// is reused only while its CacheSignature still matches; otherwise it is overwritten.
        /// </summary>
        private readonly Dictionary<(Guid Id, bool Classifications), CacheEntry> _summaryCache = new();

        /// <inheritdoc />
        public IReadOnlyList<PointCloudSelectionInfo> GetSelectedPointClouds(bool includeClassifications = false)
        {
            // With no active document there is nothing to inspect, so an empty list is returned
            // rather than null.
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                return Array.Empty<PointCloudSelectionInfo>();
            }

            // Lights and grips are excluded. Selected objects whose geometry is not a point cloud
            // are skipped below, so the result can be shorter than the selection while keeping its
            // order.
            var selected = doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false);
            var result = new List<PointCloudSelectionInfo>();

            foreach (var obj in selected)
            {
                if (obj?.Geometry is not PointCloud pointCloud)
                {
                    continue;
                }

                result.Add(GetSummary(obj, pointCloud, includeClassifications));
            }

            return result;
        }

        /// <inheritdoc />
        public void SetActiveAppearance(
            IReadOnlyList<Guid> ids,
            PointCloudDisplayMode mode,
            GradientBinding elevationGradient,
            IReadOnlyDictionary<int, Color> classColors,
            double precisionSpacing,
            double pointSize,
            bool persist = true)
        {
            // With no conduit the call does nothing at all, not even persistence, so stored
            // appearance changes only when the conduit can also show it.
            var conduit = SyrarixData.PointCloudDisplayConduit;
            if (conduit is null)
            {
                return;
            }

            // Persisting happens before the conduit update. Passing persist as false changes only
            // the display and leaves the attribute dictionaries as they were.
            if (persist)
            {
                PersistAppearance(ids, mode, elevationGradient, classColors, precisionSpacing, pointSize);
            }

            conduit.SetActiveAppearance(ids, mode, elevationGradient, classColors, precisionSpacing, pointSize);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <inheritdoc />
        public void ClearActiveAppearance()
        {
            SyrarixData.PointCloudDisplayConduit?.ClearActiveAppearance();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <inheritdoc />
        public PointCloudAppearanceInfo GetAppearance(IReadOnlyList<Guid> ids, IReadOnlyList<PointCloudClassificationCategory> classifications)
        {
            // Defaults used when nothing is stored: RGB mode, the default elevation gradient, a
            // default colour for each supplied classification code, no precision spacing, and the
            // 0.5 m point size.
            var displayMode = PointCloudDisplayMode.Rgb;
            var elevationGradient = GradientDefaults.CreatePointCloudElevation();
            bool hasElevationGradient = false;
            var classColors = CreateDefaultClassColors(classifications);
            double precisionSpacing = 0.0;
            double pointSize = DefaultPointSizeMeters;
            bool hasPersistedAppearance = false;

            var doc = RhinoDoc.ActiveDoc;
            // With no document, or a null or empty id list, these defaults are returned with both
            // "has" flags false.
            if (doc is null || ids is null || ids.Count == 0)
            {
                return new PointCloudAppearanceInfo(
                    displayMode,
                    elevationGradient,
                    classColors,
                    precisionSpacing,
                    pointSize,
                    hasPersistedAppearance,
                    false);
            }

            // The first id whose object has a persisted appearance supplies every value, and the
            // loop stops there. Later ids are ignored even if they differ. For example, with ids
            // [A, B] where only B stores Elevation mode, A is skipped and B's values are returned.
            foreach (var id in ids)
            {
                var obj = doc.Objects.FindId(id);
                if (obj is not null
                    && TryReadPersistedAppearance(obj, out var appearance))
                {
                    hasPersistedAppearance = true;
                    displayMode = appearance.Mode;
                    if (appearance.ElevationGradient is not null)
                    {
                        elevationGradient = appearance.ElevationGradient;
                    }
                    // This flag tells callers whether the gradient came from stored text or is the
                    // default one.
                    hasElevationGradient = appearance.HasElevationGradient;
                    precisionSpacing = appearance.PrecisionSpacing;
                    pointSize = appearance.PointSize;
                    // Stored colours overwrite the defaults code by code. Codes present only in
                    // the classification list keep their default colour, and stored codes missing
                    // from the list are added.
                    foreach (var kvp in appearance.ClassColors)
                    {
                        classColors[kvp.Key] = kvp.Value;
                    }

                    break;
                }
            }

            return new PointCloudAppearanceInfo(
                displayMode,
                elevationGradient,
                classColors,
                precisionSpacing,
                pointSize,
                hasPersistedAppearance,
                hasElevationGradient);
        }

        /// <summary>
        /// Returns the cached summary when nothing in the signature has changed; otherwise it
        /// builds and caches a new one. The point count comes from asset metadata when present
        /// (clamped from ulong), otherwise from the geometry. Z extents come from valid asset
        /// bounds, else from the geometry bounding box, else NaN.
        /// </summary>
        private PointCloudSelectionInfo GetSummary(RhinoObject obj, PointCloud pointCloud, bool includeClassifications)
        {
            var id = obj.Id;
            // RhinoCommon's non-accurate bounding box is quicker to compute and may be looser than
            // the exact one.
            var bbox = pointCloud.GetBoundingBox(accurate: false);
            long pointCount = TryReadAssetMetadata(obj, out var assetMetadata)
                ? ClampPointCount(assetMetadata.PointCount)
                : pointCloud.Count;
            bool useAssetBounds = assetMetadata is not null && assetMetadata.Bounds.IsValid;
            // RuntimeSerialNumber ties the entry to the object instance being read. The other
            // fields catch changes in point count, colours, values, height range or asset path.
            var signature = new CacheSignature(
                obj.RuntimeSerialNumber,
                pointCount,
                pointCloud.ContainsColors,
                pointCloud.ContainsPointValues,
                useAssetBounds ? assetMetadata.Bounds.Min.Z : bbox.IsValid ? bbox.Min.Z : double.NaN,
                useAssetBounds ? assetMetadata.Bounds.Max.Z : bbox.IsValid ? bbox.Max.Z : double.NaN,
                assetMetadata?.AssetPath ?? string.Empty);

            var key = (id, includeClassifications);
            if (_summaryCache.TryGetValue(key, out var cached) && cached.Signature.Equals(signature))
            {
                return cached.Info;
            }

            var summary = BuildSummary(id, obj.Name, pointCloud, bbox, includeClassifications, assetMetadata);
            _summaryCache[key] = new CacheEntry(signature, summary);
            return summary;
        }

        /// <summary>
        /// Bounds come from the asset metadata when it is valid. When asset metadata is present,
        /// the colour and value flags are reported true whatever the geometry holds, and the page
        /// count comes from the metadata; otherwise the page count is 0. Unnamed objects get the
        /// label "Point Cloud", and invalid bounds yield NaN for every extent.
        /// </summary>
        private static PointCloudSelectionInfo BuildSummary(Guid id, string name, PointCloud pointCloud, BoundingBox bbox, bool includeClassifications, PointCloudAssetMetadata assetMetadata)
        {
            var bounds = assetMetadata is not null && assetMetadata.Bounds.IsValid
                ? assetMetadata.Bounds
                : bbox;
            IReadOnlyList<PointCloudClassificationCategory> classifications = includeClassifications
                ? GetClassifications(pointCloud, assetMetadata)
                : Array.Empty<PointCloudClassificationCategory>();

            double minZ = bounds.IsValid ? bounds.Min.Z : double.NaN;
            double maxZ = bounds.IsValid ? bounds.Max.Z : double.NaN;
            return new PointCloudSelectionInfo(
                id,
                string.IsNullOrWhiteSpace(name) ? "Point Cloud" : name,
                assetMetadata is not null ? ClampPointCount(assetMetadata.PointCount) : pointCloud.Count,
                assetMetadata is not null || pointCloud.ContainsColors,
                assetMetadata is not null || pointCloud.ContainsPointValues,
                minZ,
                maxZ,
                classifications,
                bounds.IsValid ? bounds.Min.X : double.NaN,
                bounds.IsValid ? bounds.Min.Y : double.NaN,
                bounds.IsValid ? bounds.Max.X : double.NaN,
                bounds.IsValid ? bounds.Max.Y : double.NaN,
                assetMetadata is not null ? ClampPointCount(assetMetadata.PageCount) : 0L);
        }

        /// <summary>
        /// There is one slot for each classification code from 0 to 255. Sources are tried in
        /// order, and the first one that yields any positive count wins: asset metadata counts,
        /// then the count text in the point cloud's user dictionary, then a scan of per-point
        /// values. A source that returns false has added nothing, so sources are never mixed.
        /// </summary>
        private static IReadOnlyList<PointCloudClassificationCategory> GetClassifications(PointCloud pointCloud, PointCloudAssetMetadata assetMetadata)
        {
            var counts = new long[256];
            if (!TryReadClassificationCounts(assetMetadata, counts) &&
                !TryReadClassificationCounts(pointCloud, counts) &&
                !TryScanClassificationCounts(pointCloud, counts))
            {
                return Array.Empty<PointCloudClassificationCategory>();
            }

            return CreateClassificationList(counts);
        }

        /// <summary>
        /// Copies positive counts up to the shorter of the two arrays and skips zero and negative
        /// entries. A true result means at least one code was added.
        /// </summary>
        private static bool TryReadClassificationCounts(PointCloudAssetMetadata assetMetadata, long[] counts)
        {
            if (assetMetadata?.ClassificationCounts is null)
            {
                return false;
            }

            bool any = false;
            int max = Math.Min(counts.Length, assetMetadata.ClassificationCounts.Length);
            for (int code = 0; code < max; code++)
            {
                long count = assetMetadata.ClassificationCounts[code];
                if (count <= 0)
                {
                    continue;
                }

                counts[code] += count;
                any = true;
            }

            return any;
        }

        /// <summary>
        /// Parses "code:count" pairs separated by semicolons from the geometry's own user
        /// dictionary. Pairs with a non-numeric part, a code outside 0–255 or a non-positive count
        /// are skipped. Repeated codes are summed; for example, "2:10;2:5" gives 15 for code 2.
        /// </summary>
        private static bool TryReadClassificationCounts(PointCloud pointCloud, long[] counts)
        {
            var dict = pointCloud.UserDictionary;
            if (dict is null || !dict.ContainsKey(ClassificationCountsMetadataKey))
            {
                return false;
            }

            var text = dict.GetString(ClassificationCountsMetadataKey);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            bool any = false;
            foreach (var part in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting with a limit of two keeps any further colons in the count part. Such a
                // count then fails to parse and the pair is dropped.
                var pair = part.Split(new[] { ':' }, 2);
                if (pair.Length != 2
                    || !int.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int code)
                    || code < 0
                    || code >= counts.Length
                    || !long.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long count)
                    || count <= 0)
                {
                    continue;
                }

                counts[code] += count;
                any = true;
            }

            return any;
        }

        /// <summary>
        /// Derives classification counts from the per-point values. It reads every point and runs
        /// only when both stored sources yield nothing.
        /// </summary>
        private static unsafe bool TryScanClassificationCounts(PointCloud pointCloud, long[] counts)
        {
            if (!pointCloud.ContainsPointValues || pointCloud.Count == 0)
            {
                return false;
            }

            // A read lock exposes the raw value buffer. The finally block releases it on every
            // path, including the early return for an empty buffer.
            var unsafeLock = pointCloud.GetUnsafeLock(writeLock: false);
            try
            {
                double* values = unsafeLock.ValueArray(out int valueCount);
                if (values == null || valueCount <= 0)
                {
                    return false;
                }

                // Only indices present in both the value buffer and the point list are read.
                int max = Math.Min(valueCount, pointCloud.Count);
                bool any = false;
                for (int i = 0; i < max; i++)
                {
                    double value = values[i];
                    if (!double.IsFinite(value))
                    {
                        continue;
                    }

                    // Only values within 0.000001 of a whole number in 0–255 count. For example,
                    // 2.0 counts for code 2. 2.4 rounds to 2 but differs by 0.4, so it is skipped.
                    // 256.0 and -1.0 fall outside the array and are skipped.
                    int classification = (int)Math.Round(value);
                    if (classification < 0
                        || classification >= counts.Length
                        || Math.Abs(value - classification) > 0.000001)
                    {
                        continue;
                    }

                    counts[classification]++;
                    any = true;
                }

                return any;
            }
            finally
            {
                unsafeLock.Release();
            }
        }

        /// <summary>
        /// Codes come out in ascending order, one entry per code with a positive count, each named
        /// through PointCloudClassColors.
        /// </summary>
        private static IReadOnlyList<PointCloudClassificationCategory> CreateClassificationList(long[] counts)
        {
            var results = new List<PointCloudClassificationCategory>();
            for (int code = 0; code < counts.Length; code++)
            {
                if (counts[code] <= 0)
                {
                    continue;
                }

                results.Add(new PointCloudClassificationCategory(
                    code,
                    PointCloudClassColors.GetClassificationName(code),
                    counts[code]));
            }

            return results;
        }

        /// <summary>
        /// Returns false in three cases: there is no attribute dictionary, a stored display mode is
        /// not a defined enum value, or the stored state is the default (RGB, no spacing, default
        /// point size) and the object has no asset metadata. The last case matches the state
        /// PersistAppearance clears. Spacing and size parse leniently, falling back to 0 and 0.5 m.
        /// </summary>
        internal static bool TryReadPersistedAppearance(
            RhinoObject obj,
            out PersistedPointCloudAppearance appearance)
        {
            appearance = null;
            var dict = obj?.Attributes?.UserDictionary;
            if (dict is null)
            {
                return false;
            }

            var mode = PointCloudDisplayMode.Rgb;
            // A missing mode key means RGB and is not an error.
            if (dict.ContainsKey(DisplayModeMetadataKey))
            {
                if (!int.TryParse(
                        dict.GetString(DisplayModeMetadataKey),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int modeValue)
                    || !Enum.IsDefined(typeof(PointCloudDisplayMode), modeValue))
                {
                    return false;
                }

                mode = (PointCloudDisplayMode)modeValue;
            }

            double precisionSpacing = dict.ContainsKey(PrecisionSpacingMetadataKey)
                ? ReadPrecisionSpacing(dict.GetString(PrecisionSpacingMetadataKey))
                : 0.0;
            double pointSize = dict.ContainsKey(PointSizeMetadataKey)
                ? ReadPointSize(dict.GetString(PointSizeMetadataKey))
                : DefaultPointSizeMeters;
            // Asset-backed clouds still return true at the defaults, so callers see a persisted
            // appearance for them.
            if (mode == PointCloudDisplayMode.Rgb
                && precisionSpacing <= 0.0
                && IsDefaultPointSize(pointSize)
                && !TryReadAssetMetadata(obj, out _))
            {
                return false;
            }

            // The gradient starts as the default one, so callers always receive a non-null
            // gradient. It is replaced only when the stored text parses.
            appearance = new PersistedPointCloudAppearance
            {
                Mode = mode,
                ElevationGradient = GradientDefaults.CreatePointCloudElevation(),
                PrecisionSpacing = precisionSpacing,
                PointSize = pointSize
            };

            if (dict.ContainsKey(ElevationGradientMetadataKey)
                && TryDeserializeGradient(dict.GetString(ElevationGradientMetadataKey), out var gradient))
            {
                appearance.ElevationGradient = gradient;
                appearance.HasElevationGradient = true;
            }

            if (dict.ContainsKey(ClassColorsMetadataKey))
            {
                // DeserializeClassColors has already dropped unparsable entries, so only valid
                // codes are merged.
                foreach (var kvp in DeserializeClassColors(dict.GetString(ClassColorsMetadataKey)))
                {
                    appearance.ClassColors[kvp.Key] = kvp.Value;
                }
            }

            return true;
        }

        /// <summary>
        /// Normalizes the inputs once, then updates the attribute dictionary of each point cloud
        /// object. Ids that are missing or are not point clouds are skipped. CommitChanges runs
        /// only when a key actually changed, so repeating the same settings leaves objects
        /// untouched.
        /// </summary>
        private static void PersistAppearance(
            IReadOnlyList<Guid> ids,
            PointCloudDisplayMode mode,
            GradientBinding elevationGradient,
            IReadOnlyDictionary<int, Color> classColors,
            double precisionSpacing,
            double pointSize)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || ids is null)
            {
                return;
            }

            // Non-finite or non-positive spacing becomes 0, which means no spacing and leads to
            // removal of its key below.
            precisionSpacing = double.IsFinite(precisionSpacing) && precisionSpacing > 0.0
                ? precisionSpacing
                : 0.0;
            pointSize = NormalizePointSize(pointSize);

            foreach (var id in ids)
            {
                var obj = doc.Objects.FindId(id);
                if (obj?.Geometry is not PointCloud)
                {
                    continue;
                }

                var dict = obj.Attributes.UserDictionary;
                bool hasAssetMetadata = TryReadAssetMetadata(obj, out _);
                // At the default state without asset metadata, every appearance key is removed
                // rather than written, so such objects hold no stored appearance. Asset-backed
                // objects keep an explicit record even at the defaults.
                if (mode == PointCloudDisplayMode.Rgb
                    && precisionSpacing <= 0.0
                    && IsDefaultPointSize(pointSize)
                && !hasAssetMetadata)
                {
                    bool changed = false;
                    changed |= RemoveIfPresent(dict, DisplayModeMetadataKey);
                    changed |= RemoveIfPresent(dict, ElevationGradientMetadataKey);
                    changed |= RemoveIfPresent(dict, ClassColorsMetadataKey);
                    changed |= RemoveIfPresent(dict, PrecisionSpacingMetadataKey);
                    changed |= RemoveIfPresent(dict, PointSizeMetadataKey);
                    if (changed)
                    {
                        obj.CommitChanges();
                    }
                    continue;
                }

                bool localChanged = false;
                localChanged |= SetStringIfChanged(dict, DisplayModeMetadataKey, ((int)mode).ToString(CultureInfo.InvariantCulture));
                // The gradient is written in Elevation mode, and in any other mode once a gradient
                // has been stored. A stored gradient therefore keeps being updated after switching
                // to another mode.
                if (mode == PointCloudDisplayMode.Elevation || dict.ContainsKey(ElevationGradientMetadataKey))
                {
                    localChanged |= SetStringIfChanged(dict, ElevationGradientMetadataKey, SerializeGradient(elevationGradient));
                }

                // Class colours are always written, as an empty string when none are given.
                // Serializing them sorted keeps the text stable for the same colours, so an
                // unchanged map does not count as a change.
                localChanged |= SetStringIfChanged(dict, ClassColorsMetadataKey, SerializeClassColors(classColors));
                // The "R" format round-trips the double exactly, so saving an unchanged value
                // again compares equal and does not mark the object as changed.
                localChanged |= precisionSpacing > 0.0
                    ? SetStringIfChanged(dict, PrecisionSpacingMetadataKey, precisionSpacing.ToString("R", CultureInfo.InvariantCulture))
                    : RemoveIfPresent(dict, PrecisionSpacingMetadataKey);
                localChanged |= !IsDefaultPointSize(pointSize)
                    ? SetStringIfChanged(dict, PointSizeMetadataKey, pointSize.ToString("R", CultureInfo.InvariantCulture))
                    : RemoveIfPresent(dict, PointSizeMetadataKey);
                if (localChanged)
                {
                    obj.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Returns whether the dictionary was modified, so callers can OR the results and commit
        /// once.
        /// </summary>
        private static bool RemoveIfPresent(ArchivableDictionary dict, string key)
        {
            if (!dict.ContainsKey(key))
            {
                return false;
            }

            dict.Remove(key);
            return true;
        }

        /// <summary>
        /// Null is stored as an empty string. An ordinal comparison with the existing text skips
        /// the write when the value is identical, and the return value tells the caller whether a
        /// commit is needed.
        /// </summary>
        private static bool SetStringIfChanged(ArchivableDictionary dict, string key, string value)
        {
            value ??= string.Empty;
            if (dict.ContainsKey(key) && string.Equals(dict.GetString(key), value, StringComparison.Ordinal))
            {
                return false;
            }

            dict.Set(key, value);
            return true;
        }

        /// <summary>
        /// A null list gives an empty map. A duplicate code only overwrites the same entry.
        /// </summary>
        private static Dictionary<int, Color> CreateDefaultClassColors(IReadOnlyList<PointCloudClassificationCategory> classifications)
        {
            var colors = new Dictionary<int, Color>();
            if (classifications is null)
            {
                return colors;
            }

            foreach (var category in classifications)
            {
                colors[category.Code] = PointCloudClassColors.GetDefaultColor(category.Code);
            }

            return colors;
        }

        /// <summary>
        /// Unparsable, non-finite or non-positive text means no spacing, returned as 0.
        /// </summary>
        private static double ReadPrecisionSpacing(string text)
        {
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                || !double.IsFinite(parsed)
                || parsed <= 0.0)
            {
                return 0.0;
            }

            return parsed;
        }

        /// <summary>
        /// Uses the same rejection rules but falls back to 0.5 m, and valid values are clamped. For
        /// example, "12" reads as 5.0 and "0.02" reads as 0.1.
        /// </summary>
        private static double ReadPointSize(string text)
        {
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                || !double.IsFinite(parsed)
                || parsed <= 0.0)
            {
                return DefaultPointSizeMeters;
            }

            return NormalizePointSize(parsed);
        }

        private static double NormalizePointSize(double pointSize)
        {
            if (!double.IsFinite(pointSize) || pointSize <= 0.0)
            {
                return DefaultPointSizeMeters;
            }

            return Math.Clamp(pointSize, MinPointSizeMeters, MaxPointSizeMeters);
        }

        /// <summary>
        /// Compares after normalizing, so 0, negative and NaN sizes count as default, as does
        /// anything within 0.000001 of 0.5. 0.05 does not count as default, because it clamps to
        /// 0.1.
        /// </summary>
        private static bool IsDefaultPointSize(double pointSize)
        {
            return Math.Abs(NormalizePointSize(pointSize) - DefaultPointSizeMeters) <= 0.000001;
        }

        /// <summary>
        /// Text format is min|max|decimals|stepped flag|stops. Each stop is "position,a,r,g,b", and
        /// stops are joined by ';'. A null gradient serializes the default one, and any Stepped
        /// value other than false writes 1.
        /// </summary>
        private static string SerializeGradient(GradientBinding gradient)
        {
            gradient ??= GradientDefaults.CreatePointCloudElevation();
            var stops = gradient.Stops
                .Select(stop => string.Create(CultureInfo.InvariantCulture, $"{stop.Position:R},{stop.Color.A},{stop.Color.R},{stop.Color.G},{stop.Color.B}"));
            return string.Create(
                CultureInfo.InvariantCulture,
                $"{gradient.MinValue.CurrentValue:R}|{gradient.MaxValue.CurrentValue:R}|{gradient.Decimal.CurrentValue:R}|{(gradient.Stepped != false ? 1 : 0)}|{string.Join(";", stops)}");
        }

        /// <summary>
        /// Needs at least five '|' parts with finite numbers, max greater than min, and at least
        /// one valid stop; otherwise it returns false with a null gradient. Parts beyond the fifth
        /// are ignored. For example, "0|10|2|1|1,255,0,0,0;0,255,255,255,255" yields a stepped 0–10
        /// gradient with the position-0 stop sorted first.
        /// </summary>
        private static bool TryDeserializeGradient(string text, out GradientBinding gradient)
        {
            gradient = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var parts = text.Split('|');
            if (parts.Length < 5
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double min)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double max)
                || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double decimals)
                || !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int stepped))
            {
                return false;
            }

            if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min || !double.IsFinite(decimals))
            {
                return false;
            }

            var stops = new List<GradientStop>();
            foreach (var stopText in parts[4].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each stop needs exactly five numeric fields. A malformed stop is dropped without
                // failing the whole gradient.
                var stopParts = stopText.Split(',');
                if (stopParts.Length != 5
                    || !float.TryParse(stopParts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float position)
                    || !int.TryParse(stopParts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int a)
                    || !int.TryParse(stopParts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int r)
                    || !int.TryParse(stopParts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int g)
                    || !int.TryParse(stopParts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int b))
                {
                    continue;
                }

                // Positions are clamped to 0–1 and colour channels to 0–255, so out-of-range text
                // still gives a usable stop.
                stops.Add(new GradientStop(Math.Clamp(position, 0f, 1f), Color.FromArgb(ClampByte(a), ClampByte(r), ClampByte(g), ClampByte(b)), null));
            }

            // A gradient with no usable stops is rejected rather than returned empty.
            if (stops.Count == 0)
            {
                return false;
            }

            // Deserialized gradients always show labels, use meters and have the filter reset to
            // the full 0–1 range. None of these are kept in the stored text.
            gradient = new GradientBinding(stops.OrderBy(stop => stop.Position), string.Empty, stepped != 0)
            {
                ShowLabels = true,
                Unit = Unit.Meter
            };
            gradient.MinValue.CurrentValue = min;
            gradient.MaxValue.CurrentValue = max;
            gradient.Decimal.CurrentValue = decimals;
            gradient.FilterStart.CurrentValue = 0.0;
            gradient.FilterEnd.CurrentValue = 1.0;
            return true;
        }

        /// <summary>
        /// Format is "code:a,r,g,b" joined by ';', ordered by code so equal maps produce equal
        /// text. A null or empty map gives an empty string.
        /// </summary>
        private static string SerializeClassColors(IReadOnlyDictionary<int, Color> classColors)
        {
            if (classColors is null || classColors.Count == 0)
            {
                return string.Empty;
            }

            return string.Join(";", classColors
                .OrderBy(kvp => kvp.Key)
                .Select(kvp => string.Create(
                    CultureInfo.InvariantCulture,
                    $"{kvp.Key}:{kvp.Value.A},{kvp.Value.R},{kvp.Value.G},{kvp.Value.B}")));
        }

        /// <summary>
        /// Skips entries whose code is not an integer or that lack exactly four integer channels.
        /// Channels are clamped to 0–255, and a repeated code keeps its last entry.
        /// </summary>
        private static Dictionary<int, Color> DeserializeClassColors(string text)
        {
            var result = new Dictionary<int, Color>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return result;
            }

            foreach (var part in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = part.Split(new[] { ':' }, 2);
                if (pair.Length != 2
                    || !int.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                {
                    continue;
                }

                var channels = pair[1].Split(',');
                if (channels.Length != 4
                    || !int.TryParse(channels[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int a)
                    || !int.TryParse(channels[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int r)
                    || !int.TryParse(channels[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int g)
                    || !int.TryParse(channels[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int b))
                {
                    continue;
                }

                result[code] = Color.FromArgb(ClampByte(a), ClampByte(r), ClampByte(g), ClampByte(b));
            }

            return result;
        }

        /// <summary>
        /// Writes asset source details to the attributes. Nothing is written without attributes or
        /// a nonblank path. The GUID is written in hyphenated "D" form. Classification counts are
        /// stored only when at least one is positive, in the same "code:count" text the readers
        /// parse.
        /// </summary>
        internal static void AttachAssetMetadata(
            ObjectAttributes attributes,
            string assetPath,
            CorePointCloudAssetInfo info,
            long[] classificationCounts)
        {
            if (attributes is null || string.IsNullOrWhiteSpace(assetPath))
            {
                return;
            }

            var dict = attributes.UserDictionary;
            dict.Set(AssetPathMetadataKey, assetPath);
            dict.Set(AssetGuidMetadataKey, info.AssetGuid.ToString("D"));
            dict.Set(AssetPointCountMetadataKey, info.PointCount.ToString(CultureInfo.InvariantCulture));
            dict.Set(AssetPageCountMetadataKey, info.PageCount.ToString(CultureInfo.InvariantCulture));
            dict.Set(AssetBoundsMetadataKey, SerializeBounds(info.Bounds));
            if (classificationCounts is not null && classificationCounts.Any(count => count > 0))
            {
                dict.Set(ClassificationCountsMetadataKey, SerializeClassificationCounts(classificationCounts));
            }
        }

        /// <summary>
        /// Succeeds whenever a nonblank asset path is stored, and the other fields are optional.
        /// Missing or unparsable counts become 0. Counts are parsed into a fresh 256-slot array.
        /// </summary>
        internal static bool TryReadAssetMetadata(RhinoObject obj, out PointCloudAssetMetadata metadata)
        {
            metadata = null;
            var dict = obj?.Attributes?.UserDictionary;
            if (dict is null || !dict.ContainsKey(AssetPathMetadataKey))
            {
                return false;
            }

            var assetPath = dict.GetString(AssetPathMetadataKey);
            if (string.IsNullOrWhiteSpace(assetPath))
            {
                return false;
            }

            if (!TryReadUlong(dict, AssetPointCountMetadataKey, out ulong pointCount))
            {
                pointCount = 0;
            }
            if (!TryReadUlong(dict, AssetPageCountMetadataKey, out ulong pageCount))
            {
                pageCount = 0;
            }
            // Bounds that are absent, malformed or invalid fall back to the geometry's approximate
            // bounding box, or to an empty box when there is no geometry.
            if (!TryDeserializeBounds(dict.GetString(AssetBoundsMetadataKey), out BoundingBox bounds))
            {
                bounds = obj.Geometry?.GetBoundingBox(accurate: false) ?? BoundingBox.Empty;
            }
            // The parse result is ignored, so an unreadable GUID does not fail the read.
            Guid.TryParse(dict.GetString(AssetGuidMetadataKey), out var guid);

            var classificationCounts = new long[256];
            TryReadClassificationCountsText(
                dict.ContainsKey(ClassificationCountsMetadataKey) ? dict.GetString(ClassificationCountsMetadataKey) : null,
                classificationCounts);
            metadata = new PointCloudAssetMetadata(
                assetPath,
                guid,
                pointCount,
                pageCount,
                bounds,
                classificationCounts);
            return true;
        }

        /// <summary>
        /// True exactly when TryReadAssetMetadata would succeed; the parsed metadata is discarded.
        /// </summary>
        internal static bool HasAssetMetadata(RhinoObject obj)
        {
            return TryReadAssetMetadata(obj, out _);
        }

        /// <summary>
        /// Six comma-separated round-trip numbers, min corner then max corner, in the layout
        /// TryDeserializeBounds expects.
        /// </summary>
        private static string SerializeBounds(CorePointCloudBounds bounds)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"{bounds.MinX:R},{bounds.MinY:R},{bounds.MinZ:R},{bounds.MaxX:R},{bounds.MaxY:R},{bounds.MaxZ:R}");
        }

        /// <summary>
        /// Requires exactly six finite numbers, and the resulting box must also report IsValid. A
        /// min corner above the max corner therefore returns false.
        /// </summary>
        private static bool TryDeserializeBounds(string text, out BoundingBox bounds)
        {
            bounds = BoundingBox.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var parts = text.Split(',');
            if (parts.Length != 6)
            {
                return false;
            }

            var values = new double[6];
            for (int i = 0; i < values.Length; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                    || !double.IsFinite(values[i]))
                {
                    return false;
                }
            }

            bounds = new BoundingBox(
                new Point3d(values[0], values[1], values[2]),
                new Point3d(values[3], values[4], values[5]));
            return bounds.IsValid;
        }

        /// <summary>
        /// A missing key, or text that is not a non-negative integer, gives false with a value of
        /// 0.
        /// </summary>
        private static bool TryReadUlong(ArchivableDictionary dict, string key, out ulong value)
        {
            value = 0;
            return dict.ContainsKey(key)
                && ulong.TryParse(dict.GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Only positive counts are written, keyed by array index. For example, {0, 5, 0, 3} gives
        /// "1:5;3:3".
        /// </summary>
        private static string SerializeClassificationCounts(long[] counts)
        {
            if (counts is null)
            {
                return string.Empty;
            }

            return string.Join(";", counts
                .Select((count, code) => count > 0 ? string.Create(CultureInfo.InvariantCulture, $"{code}:{count}") : null)
                .Where(entry => entry is not null));
        }

        /// <summary>
        /// Uses the same rules as the geometry-dictionary reader: bad or out-of-range pairs are
        /// skipped and repeated codes are summed. Counts are added to whatever the array already
        /// holds.
        /// </summary>
        private static bool TryReadClassificationCountsText(string text, long[] counts)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            bool any = false;
            foreach (var part in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = part.Split(new[] { ':' }, 2);
                if (pair.Length != 2
                    || !int.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int code)
                    || code < 0
                    || code >= counts.Length
                    || !long.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long count)
                    || count <= 0)
                {
                    continue;
                }

                counts[code] += count;
                any = true;
            }

            return any;
        }

        private static int ClampByte(int value)
        {
            return Math.Clamp(value, 0, 255);
        }

        /// <summary>
        /// Counts above long.MaxValue saturate instead of wrapping to a negative number; for
        /// example, ulong.MaxValue becomes long.MaxValue.
        /// </summary>
        private static long ClampPointCount(ulong pointCount)
        {
            return pointCount > long.MaxValue ? long.MaxValue : (long)pointCount;
        }

        /// <summary>
        /// Snapshot of the values a cached summary depends on. A summary is reused only if every
        /// field still compares equal.
        /// </summary>
        private readonly struct CacheSignature : IEquatable<CacheSignature>
        {
            public CacheSignature(uint runtimeSerialNumber, long pointCount, bool containsColors, bool containsPointValues, double minZ, double maxZ, string assetPath)
            {
                RuntimeSerialNumber = runtimeSerialNumber;
                PointCount = pointCount;
                ContainsColors = containsColors;
                ContainsPointValues = containsPointValues;
                MinZ = minZ;
                MaxZ = maxZ;
                AssetPath = assetPath ?? string.Empty;
            }

            private uint RuntimeSerialNumber { get; }
            private long PointCount { get; }
            private bool ContainsColors { get; }
            private bool ContainsPointValues { get; }
            private double MinZ { get; }
            private double MaxZ { get; }
            private string AssetPath { get; }

            public bool Equals(CacheSignature other)
            {
                // double.Equals treats NaN as equal to NaN. This matters because clouds without
                // valid bounds store NaN Z extents; with ==, their entries would never match and
                // would be rebuilt on every call.
                return RuntimeSerialNumber == other.RuntimeSerialNumber
                    && PointCount == other.PointCount
                    && ContainsColors == other.ContainsColors
                    && ContainsPointValues == other.ContainsPointValues
                    && MinZ.Equals(other.MinZ)
                    && MaxZ.Equals(other.MaxZ)
                    && string.Equals(AssetPath, other.AssetPath, StringComparison.Ordinal);
            }

            public override bool Equals(object obj) => obj is CacheSignature other && Equals(other);

            public override int GetHashCode() => HashCode.Combine(RuntimeSerialNumber, PointCount, ContainsColors, ContainsPointValues, MinZ, MaxZ, AssetPath);
        }

        /// <summary>
        /// Pairs a signature with the summary that was built while it held.
        /// </summary>
        private sealed class CacheEntry
        {
            public CacheEntry(CacheSignature signature, PointCloudSelectionInfo info)
            {
                Signature = signature;
                Info = info;
            }

            public CacheSignature Signature { get; }
            public PointCloudSelectionInfo Info { get; }
        }

        /// <summary>
        /// Appearance parsed from an object's dictionary. ClassColors holds only the stored
        /// entries, and PointSize starts at 0.5 m.
        /// </summary>
        internal sealed class PersistedPointCloudAppearance
        {
            public PointCloudDisplayMode Mode { get; set; }
            public GradientBinding ElevationGradient { get; set; }
            public double PrecisionSpacing { get; set; }
            public bool HasElevationGradient { get; set; }
            public Dictionary<int, Color> ClassColors { get; } = new();
            public double PointSize { get; set; } = DefaultPointSizeMeters;
        }

        /// <summary>
        /// Values read from the asset keys. PointCount and PageCount stay unsigned here and are
        /// clamped to long when reported.
        /// </summary>
        internal sealed class PointCloudAssetMetadata
        {
            public PointCloudAssetMetadata(
                string assetPath,
                Guid assetGuid,
                ulong pointCount,
                ulong pageCount,
                BoundingBox bounds,
                long[] classificationCounts)
            {
                AssetPath = assetPath ?? string.Empty;
                AssetGuid = assetGuid;
                PointCount = pointCount;
                PageCount = pageCount;
                Bounds = bounds;
                // Null counts become an empty array, so readers can use Length without a null
                // check.
                ClassificationCounts = classificationCounts ?? Array.Empty<long>();
            }
            public string AssetPath { get; }
            public Guid AssetGuid { get; }
            public ulong PointCount { get; }
            public ulong PageCount { get; }
            public BoundingBox Bounds { get; }
            public long[] ClassificationCounts { get; }
        }
    }
}
