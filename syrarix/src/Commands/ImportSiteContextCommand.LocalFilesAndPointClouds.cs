/*
 * Brings local site-context inputs into the Rhino document: building files, tree point tables and
 * point-cloud files, plus a canopy-reconciliation step and a building-footprint lookup. Building
 * files are imported inside one SiteImportUi.Invoke call, and each file's new objects are found by
 * comparing object-id sets taken before and after the import. Tree points are parsed line by line,
 * with the column layout fixed per file by its first usable line. Point clouds are read in
 * parallel into one shared streaming builder, which writes a temporary file; that file is renamed
 * to the final asset and a proxy cloud is baked from it. AddTreeToSpatialIndex and
 * HasDuplicateTree share a grid dictionary that maps cell coordinates to tree indices.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using syrarix.Core.GIS;
using syrarix.Core.GIS.Providers;
using syrarix.GIS;
using Rhino.Commands;
using Rhino.DocObjects;

namespace syrarix.Commands;

public partial class ImportSiteContextCommand : Rhino.Commands.Command
{
    /// <summary>
    /// Hands both lists to CanopyTreeReconciler.Reconcile, logs what it decided and returns only
    /// the canopy trees the reconciler left unmatched; mapped trees are not in the result.
    /// </summary>
    private static List<(TreeParameters Params, double X, double Y, double Z)> ReconcileCanopyWithMappedTrees(
        List<(TreeParameters Params, double X, double Y, double Z)> mappedTrees,
        List<(TreeParameters Params, double X, double Y, double Z)> canopyTrees,
        bool transferDimensions,
        double metersToDoc,
        Action<string> logger)
    {
        var result = Core.GIS.CanopyTreeReconciler.Reconcile(mappedTrees, canopyTrees, transferDimensions, metersToDoc);
        // The null-to-zero count is used only for the log message; Reconcile still receives the
        // list as passed.
        int mappedCount = mappedTrees?.Count ?? 0;

        if (transferDimensions)
        {
            // In the transfer branch, overlaps that gave a mapped tree its measurements are
            // reported as measured rather than skipped. For example, 10 duplicates with 7 measured
            // are logged as 3 further overlaps.
            logger?.Invoke($"Canopy: measured {result.MeasuredCount} of {mappedCount} mapped trees, " +
                           $"added {result.UnmatchedCanopyTrees.Count} unmapped trees, " +
                           $"skipped {result.DuplicateCount - result.MeasuredCount} further crown overlaps.");
        }
        else
        {
            // Without dimension transfer, every crown overlap counts as a skipped duplicate.
            logger?.Invoke($"Canopy supplement: added {result.UnmatchedCanopyTrees.Count} trees, " +
                           $"skipped {result.DuplicateCount} crown-overlapping duplicates already covered by mapped sources.");
        }

        return result.UnmatchedCanopyTrees;
    }

    /// <summary>
    /// Buckets a tree's list position by its grid cell. Math.Floor keeps negative coordinates in
    /// their own cells: X = -0.5 with cellSize 2 lands in cell -1, where a plain cast would give 0
    /// and merge it with cell 0. Buckets are created the first time a cell is used.
    /// </summary>
    private static void AddTreeToSpatialIndex(
        Dictionary<(long X, long Y), List<int>> spatialIndex,
        (TreeParameters Params, double X, double Y, double Z) tree,
        int treeIndex,
        double cellSize)
    {
        long cellX = (long)Math.Floor(tree.X / cellSize);
        long cellY = (long)Math.Floor(tree.Y / cellSize);
        var key = (cellX, cellY);
        if (!spatialIndex.TryGetValue(key, out var bucket))
        {
            bucket = new List<int>();
            spatialIndex[key] = bucket;
        }

        bucket.Add(treeIndex);
    }

    /// <summary>
    /// Searches the tree's cell and its eight neighbours, using tolerance as the cell size. When
    /// the index was built with cellSize equal to tolerance, any tree within tolerance must lie in
    /// one of these nine cells. With tolerance 2, a tree at (3.9, 0) sits in cell (1, 0) and finds
    /// a candidate at (4.1, 0) in cell (2, 0), since dx = 0.2. Only X and Y are compared.
    /// </summary>
    private static bool HasDuplicateTree(
        Dictionary<(long X, long Y), List<int>> spatialIndex,
        List<(TreeParameters Params, double X, double Y, double Z)> indexedTrees,
        (TreeParameters Params, double X, double Y, double Z) tree,
        double tolerance,
        double toleranceSquared)
    {
        long cellX = (long)Math.Floor(tree.X / tolerance);
        long cellY = (long)Math.Floor(tree.Y / tolerance);
        for (long ox = -1; ox <= 1; ox++)
        {
            for (long oy = -1; oy <= 1; oy++)
            {
                if (!spatialIndex.TryGetValue((cellX + ox, cellY + oy), out var bucket)) continue;
                foreach (int candidateIndex in bucket)
                {
                    var candidate = indexedTrees[candidateIndex];
                    double dx = candidate.X - tree.X;
                    double dy = candidate.Y - tree.Y;
                    // Comparing squared distances avoids a square root; toleranceSquared is
                    // supplied by the caller to match tolerance.
                    if ((dx * dx) + (dy * dy) <= toleranceSquared)
                    {
                        // Returns at the first match; it does not find the nearest tree.
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Skips blank, missing and repeated paths (repeats compared case-insensitively). It returns
    /// the total number of objects that the successful imports added.
    /// </summary>
    private static int ImportLocalBuildingFiles(
        Rhino.RhinoDoc doc,
        IReadOnlyList<string> buildingFilePaths,
        ThrottledProgress progress,
        Action<string> logger,
        CancellationToken token)
    {
        var files = (buildingFilePaths ?? Array.Empty<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (files.Count == 0)
        {
            // Completing the progress even with nothing to do lets the phase finish normally.
            progress.SetComplete();
            return 0;
        }

        int importedObjectCount = 0;
        // The whole loop runs inside one UI invocation tied to the token, and the view is redrawn
        // once after the last file.
        SiteImportUi.Invoke(doc, () =>
        {
            for (int index = 0; index < files.Count; index++)
            {
                // Cancellation is checked only between files; a running doc.Import is not
                // interrupted.
                token.ThrowIfCancellationRequested();
                string filePath = files[index];
                string displayName = Path.GetFileName(filePath);

                logger?.Invoke("Importing local building file " + displayName + "...");

                // Taking the id snapshot right before each import keeps objects from earlier files
                // out of this file's added set.
                var before = GetDocumentObjectIds(doc);
                bool imported = doc.Import(filePath);
                if (!imported)
                {
                    logger?.Invoke("Building file '" + displayName + "' failed to import.");
                    // A failed file still advances progress, so the bar reaches the end even when
                    // some files fail.
                    progress.SetProgress(index + 1, files.Count);
                    continue;
                }

                // Objects whose ids were absent before the import are treated as this file's
                // contribution and assigned as non-plot buildings.
                var addedIds = GetDocumentObjectIds(doc)
                    .Where(id => !before.Contains(id))
                    .ToList();

                SiteContextBaker.AssignImportedBuildings(doc, addedIds, isPlot: false);
                importedObjectCount += addedIds.Count;
                logger?.Invoke($"Imported {displayName}: {addedIds.Count} objects.");
                progress.SetProgress(index + 1, files.Count);
            }

            doc.Views.Redraw();
        }, token);

        progress.SetComplete();
        return importedObjectCount;
    }

    /// <summary>
    /// Includes locked and hidden objects but not deleted, reference or block-definition objects.
    /// Both snapshots use the same settings, so only objects in the included categories can show up
    /// as added.
    /// </summary>
    private static HashSet<Guid> GetDocumentObjectIds(Rhino.RhinoDoc doc)
    {
        var settings = new ObjectEnumeratorSettings
        {
            NormalObjects = true,
            LockedObjects = true,
            HiddenObjects = true,
            DeletedObjects = false,
            ReferenceObjects = false,
            IdefObjects = false
        };

        return doc.Objects.GetObjectList(settings)
            .Select(obj => obj.Id)
            .ToHashSet();
    }

    /// <summary>
    /// Reads .csv, .txt and .xyz files lazily, one line at a time. The layout is reset for each
    /// file. Each point gets default tree parameters with a seed derived from the file name and the
    /// point's position among that file's accepted points.
    /// </summary>
    private static List<(TreeParameters Params, double X, double Y, double Z)> ReadLocalTreePointFiles(
        IReadOnlyList<string> treeFilePaths,
        Core.Geolocation.CoordinateTransformer transformer,
        double metersToDoc,
        Action<string> logger,
        CancellationToken token)
    {
        var files = (treeFilePaths ?? Array.Empty<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Where(IsSupportedLocalTreePointFile)
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var trees = new List<(TreeParameters Params, double X, double Y, double Z)>();
        if (files.Count == 0)
        {
            return trees;
        }

        foreach (string filePath in files)
        {
            token.ThrowIfCancellationRequested();
            string displayName = Path.GetFileName(filePath);
            int added = 0;
            TreePointLayout? layout = null;

            foreach (string line in File.ReadLines(filePath))
            {
                token.ThrowIfCancellationRequested();
                // Blank, comment and single-field lines are dropped before the layout is decided,
                // so a short preamble line cannot fix the layout.
                if (string.IsNullOrWhiteSpace(line) || IsCommentLine(line)) continue;
                string[] fields = SplitTreePointFields(line);
                if (fields.Length < 2) continue;

                if (layout == null)
                {
                    // A header line that names both an X-like and a Y-like column sets the layout
                    // and is not read as a point.
                    if (TryCreateTreePointHeaderLayout(fields, out var parsedHeaderLayout))
                    {
                        layout = parsedHeaderLayout;
                        continue;
                    }

                    // Without a header, the first data line sets the default layout from its field
                    // count and then falls through to be read as a point itself.
                    layout = TreePointLayout.Default(fields.Length);
                }

                // Unparsable rows are skipped without advancing added, so seeds stay consecutive
                // across accepted points.
                if (!TryReadTreePoint(fields, layout.Value, out double x, out double y, out double z))
                {
                    continue;
                }

                // Longitude/latitude layouts go through the transformer at zero height; projected
                // coordinates are used as model coordinates directly. In both cases Z comes from
                // the file, not from the transformed vector, and all three values are scaled by
                // metersToDoc; for example, easting 100 with metersToDoc 1000 becomes 100000.
                Core.Geometry.Vector3d model = layout.Value.IsGeographic
                    ? transformer.WorldToModel(new Core.Geometry.Vector3d(x, y, 0.0))
                    : new Core.Geometry.Vector3d(x, y, z);

                trees.Add((
                    TreeParameters.Default with { Seed = CreateStableTreeSeed(displayName, added) },
                    model.X * metersToDoc,
                    model.Y * metersToDoc,
                    z * metersToDoc));
                added++;
            }

            logger?.Invoke($"Read {added} tree points from {displayName}.");
        }

        return trees;
    }

    private static bool IsSupportedLocalTreePointFile(string path)
    {
        string extension = Path.GetExtension(path);
        return string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".xyz", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A multiply-by-31 string hash seeded with 17, computed unchecked so overflow wraps instead of
    /// throwing. Unlike string.GetHashCode, it gives the same seed in every run. For the name "a",
    /// the hash is 17 * 31 + 97 = 624, so index 0 gets 19344 and index 1 gets 19345.
    /// </summary>
    private static int CreateStableTreeSeed(string fileName, int index)
    {
        unchecked
        {
            int hash = 17;
            string value = fileName ?? string.Empty;
            for (int i = 0; i < value.Length; i++)
            {
                hash = hash * 31 + value[i];
            }

            return (hash * 31) + index;
        }
    }

    /// <summary>
    /// Leading whitespace is ignored, so an indented "#" line also counts as a comment.
    /// </summary>
    private static bool IsCommentLine(string line)
    {
        string trimmed = line.TrimStart();
        return trimmed.StartsWith("#", StringComparison.Ordinal)
            || trimmed.StartsWith("//", StringComparison.Ordinal)
            || trimmed.StartsWith(";", StringComparison.Ordinal);
    }

    /// <summary>
    /// When a line contains a semicolon, the comma is not a separator, so decimal commas survive:
    /// "12,5;48,3" yields "12,5" and "48,3". Otherwise commas split fields. Tabs and spaces always
    /// split.
    /// </summary>
    private static string[] SplitTreePointFields(string line)
    {
        return line
            .Split(line.IndexOf(';') >= 0 ? new[] { ';', '\t', ' ' } : new[] { ',', ';', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(field => field.Trim())
            .Where(field => field.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// Picks the first X-like and first Y-like column; Z is optional, and a missing Z column leaves
    /// ZIndex at -1. Coordinates are treated as geographic only when X is headed lon/longitude and
    /// Y lat/latitude, so "x"/"y" headers are always taken as projected.
    /// </summary>
    private static bool TryCreateTreePointHeaderLayout(string[] fields, out TreePointLayout layout)
    {
        layout = default;
        string[] headers = fields.Select(NormalizeTreePointHeader).ToArray();
        int xIndex = Array.FindIndex(headers, IsTreePointXHeader);
        int yIndex = Array.FindIndex(headers, IsTreePointYHeader);
        if (xIndex < 0 || yIndex < 0) return false;

        int zIndex = Array.FindIndex(headers, IsTreePointZHeader);
        bool usesGeographicXY = IsLongitudeHeader(headers[xIndex]) && IsLatitudeHeader(headers[yIndex]);
        layout = new TreePointLayout(xIndex, yIndex, zIndex, usesGeographicXY);
        return true;
    }

    /// <summary>
    /// Lowercases with the invariant culture and drops every non-alphanumeric character, so "Lat."
    /// becomes "lat" and " LON " becomes "lon".
    /// </summary>
    private static string NormalizeTreePointHeader(string header)
    {
        return new string((header ?? string.Empty)
            .Trim()
            .ToLowerInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());
    }

    private static bool IsTreePointXHeader(string header) =>
        header == "x" || header == "easting" || header == "east" || header == "lon" || header == "longitude";

    private static bool IsTreePointYHeader(string header) =>
        header == "y" || header == "northing" || header == "north" || header == "lat" || header == "latitude";

    private static bool IsTreePointZHeader(string header) =>
        header == "z" || header == "elevation" || header == "height" || header == "altitude" || header == "alt";

    private static bool IsLongitudeHeader(string header) => header == "lon" || header == "longitude";

    private static bool IsLatitudeHeader(string header) => header == "lat" || header == "latitude";

    /// <summary>
    /// X and Y are required. Z falls back to 0 when its column is absent, out of range for this
    /// row, or unparsable.
    /// </summary>
    private static bool TryReadTreePoint(string[] fields, TreePointLayout layout, out double x, out double y, out double z)
    {
        x = y = z = 0.0;
        if (layout.XIndex >= fields.Length || layout.YIndex >= fields.Length) return false;
        if (!TryReadDouble(fields[layout.XIndex], out x) || !TryReadDouble(fields[layout.YIndex], out y))
        {
            return false;
        }

        if (layout.ZIndex >= 0 && layout.ZIndex < fields.Length && !TryReadDouble(fields[layout.ZIndex], out z))
        {
            z = 0.0;
        }

        // The Float parse style accepts "NaN" and "Infinity", so non-finite values are rejected
        // here instead.
        return double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z);
    }

    /// <summary>
    /// "12,5" fails the invariant parse and is then read as 12.5. "1,234.5" contains a period, so
    /// no fallback is tried and the field fails.
    /// </summary>
    private static bool TryReadDouble(string text, out double value)
    {
        // A decimal comma is read only where the field has no period, as a semicolon-separated line keeps it.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || (text.IndexOf('.') < 0 && double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value));
    }

    /// <summary>
    /// Wraps plain paths as provider files with no clip bounds or source projection, and uses the
    /// full progress range (offset 0, span 1).
    /// </summary>
    private static int ProcessAndBakePointClouds(
        Rhino.RhinoDoc doc,
        IReadOnlyList<string> pointCloudFilePaths,
        Core.Geolocation.CoordinateTransformer transformer,
        double metersToDoc,
        int? targetProjectionEpsgCode,
        ThrottledProgress progress,
        Action<string> logger,
        CancellationToken token)
    {
        var files = (pointCloudFilePaths ?? Array.Empty<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Where(PointCloudImporter.IsSupportedFile)
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => new PointCloudProviderFile { FilePath = path })
            .ToList();

        return ProcessAndBakePointCloudFiles(
            doc,
            files,
            transformer,
            metersToDoc,
            targetProjectionEpsgCode,
            progress,
            logger,
            token);
    }

    /// <summary>
    /// Files repeated under the same path (case-insensitive) keep their first entry, including its
    /// clip bounds. It returns 1 when a cloud was baked and 0 when nothing was. progressOffset and
    /// progressSpan place this phase within a larger progress range.
    /// </summary>
    private static int ProcessAndBakePointCloudFiles(
        Rhino.RhinoDoc doc,
        IReadOnlyList<PointCloudProviderFile> pointCloudFiles,
        Core.Geolocation.CoordinateTransformer transformer,
        double metersToDoc,
        int? targetProjectionEpsgCode,
        ThrottledProgress progress,
        Action<string> logger,
        CancellationToken token,
        double progressOffset = 0.0,
        double progressSpan = 1.0)
    {
        var files = (pointCloudFiles ?? Array.Empty<PointCloudProviderFile>())
            .Where(file => file != null)
            .Where(file => !string.IsNullOrWhiteSpace(file.FilePath))
            .Where(file => PointCloudImporter.IsSupportedFile(file.FilePath))
            .Where(file => File.Exists(file.FilePath))
            .GroupBy(file => file.FilePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        if (files.Count == 0)
        {
            progress.SetComplete();
            return 0;
        }

        PointCloudImporter.PointCloudFileMetadata[] metadata = files
            .Select(file => PointCloudImporter.ReadMetadata(file.FilePath))
            .ToArray();
        // Each file's count is capped at long.MaxValue, and the total is kept at least 1 so later
        // progress division never divides by zero.
        long totalPointCount = Math.Max(1L, metadata.Sum(item => item.PointCount > long.MaxValue
            ? long.MaxValue
            : (long)item.PointCount));

        // Readers report cumulative counts, so each file's last value is stored and only the
        // increase is added to the shared total.
        var processedByFile = new long[files.Count];
        var failures = new ConcurrentQueue<string>();
        long processedPointCount = 0;
        long completedFileCount = 0;
        int workerCount = GetPointCloudWorkerCount(files.Count);
        string assetPath = CreatePointCloudAssetPath(doc, files);
        string temporaryAssetPath = assetPath + ".tmp";
        // A leftover temporary file from an earlier run is removed so the builder starts from an
        // empty file.
        if (File.Exists(temporaryAssetPath))
        {
            File.Delete(temporaryAssetPath);
        }

        if (logger != null)
        {
            logger($"Processing {files.Count:n0} point-cloud chunks using {workerCount:n0} background workers...");
        }

        PointCloudImporter.PointCloudData cloud;
        // One builder is shared by every worker. FinishAndCreateProxyData runs only after
        // Parallel.ForEach returns, so every file has been read first.
        using (var builder = new PointCloudImporter.StreamingPointCloudDataBuilder(
            temporaryAssetPath,
            131_072,
            PointCloudProxyPointLimit))
        {
            Parallel.ForEach(
                Enumerable.Range(0, files.Count),
                new ParallelOptions
                {
                    CancellationToken = token,
                    MaxDegreeOfParallelism = workerCount
                },
                i =>
                {
                    token.ThrowIfCancellationRequested();
                    PointCloudProviderFile providerFile = files[i];
                    string filePath = providerFile.FilePath;
                    string displayName = Path.GetFileName(filePath);

                    try
                    {
                        PointCloudImporter.ReadIntoPointCloudData(
                            filePath,
                            builder,
                            transformer,
                            metersToDoc,
                            targetProjectionEpsgCode,
                            logger,
                            (processed, total) =>
                            {
                                // Prefers the metadata count and falls back to the reader's total
                                // (at least 1), then clamps the processed value to that range.
                                // With 1000 points in the metadata, reports of 400 and then 900
                                // add 400 and 500; a later report of 1200 is clamped to 1000 and
                                // adds 100.
                                long readerTotal = metadata[i].PointCount > 0 ? (long)Math.Min(metadata[i].PointCount, long.MaxValue) : Math.Max(1, total);
                                long boundedProcessed = Math.Max(0L, Math.Min(processed, readerTotal));
                                long oldProcessed = Interlocked.Exchange(ref processedByFile[i], boundedProcessed);
                                long delta = boundedProcessed - oldProcessed;
                                // Only increases move the shared total and the progress bar.
                                if (delta > 0)
                                {
                                    long current = Interlocked.Add(ref processedPointCount, delta);
                                    SetPointCloudProgress(progress, current, totalPointCount, progressOffset, progressSpan);
                                }
                            },
                            token,
                            providerFile.ClipBounds,
                            providerFile.GeographicClipBounds,
                            providerFile.SourceProjectionEpsgCode,
                            filter: null);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so it stops the run instead of being recorded
                        // as a file failure.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Other errors are queued so that one bad file does not stop the remaining
                        // workers.
                        failures.Enqueue("Point cloud '" + displayName + "' failed: " + ex.Message);
                    }

                    // Runs for failed files too, so the detail text counts finished chunks, not
                    // successful ones.
                    long completed = Interlocked.Increment(ref completedFileCount);
                    progress.SetDetail($"processed {completed:n0} / {files.Count:n0} point-cloud chunks");
                });

            if (logger != null)
            {
                logger($"Writing streamed point-cloud asset ({builder.AcceptedCount:n0} points)...");
            }

            cloud = builder.FinishAndCreateProxyData();
        }

        // Failures are logged after all workers have stopped, on the calling thread, in queue
        // order.
        while (failures.TryDequeue(out string failure))
        {
            if (logger != null) logger(failure);
        }

        progress.SetProgress(progressOffset + progressSpan);
        // If no points were accepted, nothing is baked and the asset is not published.
        if (cloud.Count == 0)
        {
            progress.SetComplete();
            return 0;
        }

        // Checked before the rename, so a cancelled run does not publish an asset.
        token.ThrowIfCancellationRequested();

        Core.Geometry.CorePointCloudAssetInfo? assetInfo = null;
        try
        {
            // The destination is deleted first because File.Move without the overwrite flag throws
            // if the target exists. The asset is then opened only to read its info and closed
            // right away; any failure here logs the error and returns 0 without baking.
            if (File.Exists(assetPath))
            {
                File.Delete(assetPath);
            }

            File.Move(temporaryAssetPath, assetPath);
            using var asset = Core.Geometry.CorePointCloudAsset.Open(assetPath);
            assetInfo = asset.GetInfo();
        }
        catch (Exception ex)
        {
            if (logger != null) logger("Point-cloud streaming asset failed: " + ex.Message);
            progress.SetComplete();
            return 0;
        }

        if (logger != null)
        {
            logger(assetInfo.HasValue
                ? $"Creating point-cloud proxy ({cloud.Count:n0} of {assetInfo.Value.PointCount:n0} points)..."
                : $"Creating point cloud ({cloud.Count:n0} points)...");
        }

        var pointCloud = assetInfo.HasValue
            ? cloud.ToRhinoPointCloud()
            : cloud.ToRhinoPointCloud();
        if (pointCloud == null || pointCloud.Count == 0)
        {
            progress.SetComplete();
            return 0;
        }

        if (logger != null)
        {
            logger(assetInfo.HasValue
                ? $"Adding streamed Point Cloud proxy to Rhino ({pointCloud.Count:n0} proxy points)..."
                : $"Adding Point Cloud to Rhino ({pointCloud.Count:n0} points)...");
        }

        // Progress is flushed on the document's UI path before the bake starts.
        SiteImportUi.Invoke(doc, progress.FlushDirect, token);

        // The bake receives the asset path and info with the proxy cloud, along with the per-class
        // counts collected by the builder.
        SiteContextBaker.BakePointCloud(
            doc,
            pointCloud,
            "Point Cloud",
            redraw: true,
            assetPath,
            assetInfo,
            cloud.ClassificationCounts,
            token);

        if (logger != null)
        {
            logger(assetInfo.HasValue
                ? $"Imported streamed Point Cloud: {assetInfo.Value.PointCount:n0} points."
                : $"Imported Point Cloud: {pointCloud.Count:n0} points.");
        }

        progress.SetComplete();
        return 1;
    }

    /// <summary>
    /// Puts assets under syrarix_assets/PointClouds next to a saved document; an unsaved or null
    /// document falls back to the temp directory. A single source file lends its name, so site.laz
    /// gives a name starting "site_", followed by the UTC timestamp and a 32-hex-digit GUID, and
    /// ending ".jpc".
    /// </summary>
    private static string CreatePointCloudAssetPath(Rhino.RhinoDoc doc, IReadOnlyList<PointCloudProviderFile> files)
    {
        string directory = null;
        string path = doc?.Path;
        if (!string.IsNullOrWhiteSpace(path))
        {
            string docDirectory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(docDirectory))
            {
                directory = Path.Combine(docDirectory, "syrarix_assets", "PointClouds");
            }
        }

        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = Path.Combine(Data.Constants.TempDirectoryPath, "PointCloudAssets");
        }

        Directory.CreateDirectory(directory);

        string stem = files != null && files.Count == 1
            ? SanitizeFileStem(Path.GetFileNameWithoutExtension(files[0].FilePath))
            : "pointcloud";

        string fileName = stem + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N") + ".jpc";
        return Path.Combine(directory, fileName);
    }

    /// <summary>
    /// Invalid file-name characters become underscores, then leading and trailing underscores and
    /// spaces are trimmed, so "_site_" becomes "site". A stem that ends up empty falls back to
    /// "pointcloud".
    /// </summary>
    private static string SanitizeFileStem(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "pointcloud";
        char[] invalid = Path.GetInvalidFileNameChars();
        string clean = new string(text.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim('_', ' ');
        return string.IsNullOrWhiteSpace(clean) ? "pointcloud" : clean;
    }

    /// <summary>
    /// Maps a file position plus the fraction done within that file into the progress range. File
    /// index 1 of 4 at 50 of 100 points gives (1 + 0.5) / 4 = 0.375; with offset 0.2 and span 0.8,
    /// that reports 0.2 + 0.8 * 0.375 = 0.5.
    /// </summary>
    private static void SetPointCloudProgress(ThrottledProgress progress, int fileIndex, int fileCount, int processed, int total, double offset, double span)
    {
        if (progress == null || fileCount <= 0 || total <= 0) return;

        double safeOffset = Math.Max(0.0, Math.Min(offset, 1.0));
        double safeSpan = Math.Max(0.0, Math.Min(span, 1.0 - safeOffset));
        double boundedFile = Math.Max(0, Math.Min(fileIndex, fileCount));
        double value = (boundedFile + Math.Max(0.0, Math.Min((double)processed / total, 1.0))) / fileCount;
        progress.SetProgress(safeOffset + (safeSpan * value));
    }

    /// <summary>
    /// Offset is clamped to [0, 1] and span so that offset + span never exceeds 1. Offset 0.5 with
    /// span 0.8 clips the span to 0.5, and 250 of 1000 points then reports 0.625.
    /// </summary>
    private static void SetPointCloudProgress(ThrottledProgress progress, long processed, long total, double offset, double span)
    {
        if (progress == null || total <= 0) return;

        double safeOffset = Math.Max(0.0, Math.Min(offset, 1.0));
        double safeSpan = Math.Max(0.0, Math.Min(span, 1.0 - safeOffset));
        double value = Math.Max(0.0, Math.Min((double)processed / total, 1.0));
        progress.SetProgress(safeOffset + (safeSpan * value));
    }

    /// <summary>
    /// Leaves two processors free and never uses more workers than files. With 8 processors and 10
    /// files this gives 6 workers; with 2 processors it gives 1.
    /// </summary>
    private static int GetPointCloudWorkerCount(int fileCount)
    {
        if (fileCount <= 1) return 1;
        int cores = Math.Max(1, Environment.ProcessorCount - 2);
        return Math.Max(1, Math.Min(fileCount, cores));
    }

    /// <summary>
    /// Reads objects from every imported-building layer, including locked and hidden ones, on the
    /// UI path, and adds each object's footprint to the builder. Cancellation propagates to the
    /// caller. Any other error logs the problem and returns the empty index instead of a partial
    /// one. Build runs after the UI call has finished.
    /// </summary>
    private static Core.GIS.BuildingFootprintIndex BuildBuildingFootprintIndex(
        Rhino.RhinoDoc doc,
        Action<string> logger,
        CancellationToken token)
    {
        var builder = new Core.GIS.BuildingFootprintIndex.Builder();
        try
        {
            SiteImportUi.Invoke(doc, () =>
            {
                foreach (int layerIndex in SiteContextBaker.GetImportedBuildingLayerIndices(doc))
                {
                    var settings = new ObjectEnumeratorSettings
                    {
                        NormalObjects = true,
                        LockedObjects = true,
                        HiddenObjects = true,
                        DeletedObjects = false,
                        ReferenceObjects = false,
                        IdefObjects = false,
                        LayerIndexFilter = layerIndex
                    };

                    foreach (RhinoObject rhinoObject in doc.Objects.GetObjectList(settings))
                    {
                        token.ThrowIfCancellationRequested();
                        AddBuildingFootprint(builder, rhinoObject);
                    }
                }
            }, token);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            if (logger != null) logger("Could not read building footprints: " + ex.Message);
            return Core.GIS.BuildingFootprintIndex.Empty;
        }

        return builder.Build();
    }
}
