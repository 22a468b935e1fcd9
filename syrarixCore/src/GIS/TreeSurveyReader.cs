/*
 * Turns a delimited tree-survey table into tree records placed in document space.
 * CreateSuggestedPlan builds an import plan from the column detector's roles and, for projected
 * X/Y columns, guesses a source CRS by projecting a few sample rows and keeping the candidate that
 * lands nearest the site. ReadTrees streams the file's rows through TryResolvePosition, converts
 * Earth-referenced positions to model space with the caller's transformer, scales them by
 * metersToDoc and attaches parameters and attributes. ComputePreview runs the same position
 * resolution over rows already in memory and only counts outcomes. The plan's PositionMode decides
 * how a row's two coordinate cells are read.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using syrarix.Core.Tabular;
using syrarix.Data;

namespace syrarix.Core.GIS;

/// <summary>One tree from a survey file: its instance data, its in-scene position and the
/// imported attribute values.</summary>
public sealed class TreeSurveyRecord
{
    /// <summary>
    /// Height and CrownWidth in here are already multiplied by metersToDoc.
    /// </summary>
    public TreeParameters Parameters;
    /// <summary>
    /// X and Y are model-space values multiplied by metersToDoc.
    /// </summary>
    public double X;
    public double Y;
    /// <summary>
    /// Null, not empty, when no attribute column had a non-missing value in this row.
    /// </summary>
    public Dictionary<string, string> Attributes;
}

/// <summary>Dry-run result shown by the importer before the user confirms.</summary>
public sealed class TreeSurveyPreview
{
    /// <summary>
    /// Every row counts toward TotalRows; each one also adds to exactly one of MissingPosition or
    /// Importable.
    /// </summary>
    public int TotalRows;
    public int MissingPosition;
    public int Importable;
    // Null when no site coordinates are available to anchor the extent check against.
    public int? WithinExtent;
    /// <summary>
    /// Set only when projected mode has no usable transformer; all counts then stay zero.
    /// </summary>
    public string Error;
}

public static class TreeSurveyReader
{
    // CSV heights and crown widths are taken in metres.
    private const double MinTreeHeightMeters = 0.2;
    /// <summary>
    /// Survey heights are clamped to this 0.2–150 m range before scaling.
    /// </summary>
    private const double MaxTreeHeightMeters = 150d;
    private const double MinCrownDiameterMeters = 0.5;
    private const double MaxCrownDiameterMeters = 45d;
    // A CRS guess whose samples land further from the site than this on average is not suggested.
    private const double CrsMatchMaxDistanceMeters = 50000d;

    public static TreeSurveyImportPlan CreateSuggestedPlan(DelimitedTable table, double siteLat, double siteLon)
    {
        List<TreeSurveyColumnRole> roles = TreeSurveyColumnDetector.DetectRoles(table);
        // Both X and Y roles give ProjectedCrs, otherwise both Latitude and Longitude give
        // GeographicColumns, otherwise ModelCoordinates.
        TreeSurveyPositionMode mode = TreeSurveyColumnDetector.SuggestPositionMode(roles);

        TreeSurveyImportPlan plan = new()
        {
            FilePath = table.FilePath,
            Delimiter = table.Delimiter,
            HasHeaderRow = table.HasHeaderRow,
            PositionMode = mode,
            HeightColumn = RoleColumn(roles, TreeSurveyColumnRole.Height),
            WidthColumn = RoleColumn(roles, TreeSurveyColumnRole.CrownDiameter),
        };

        if (mode == TreeSurveyPositionMode.GeographicColumns)
        {
            // Longitude goes in X and latitude in Y, the order TryResolvePosition and
            // ComputePreview expect.
            plan.XColumn = RoleColumn(roles, TreeSurveyColumnRole.Longitude); // x = lon
            plan.YColumn = RoleColumn(roles, TreeSurveyColumnRole.Latitude);
        }
        else
        {
            plan.XColumn = RoleColumn(roles, TreeSurveyColumnRole.PositionX);
            plan.YColumn = RoleColumn(roles, TreeSurveyColumnRole.PositionY);
        }

        // ProjectedCrs mode is only chosen when both X and Y roles exist, so the HasValue checks
        // hold here; a failed CRS guess then re-decides the mode.
        if (mode == TreeSurveyPositionMode.ProjectedCrs && plan.XColumn.HasValue && plan.YColumn.HasValue)
        {
            plan.SourceCrsEpsgCode = SuggestSourceCrs(table, plan.XColumn.Value, plan.YColumn.Value, siteLat, siteLon);
            if (!plan.SourceCrsEpsgCode.HasValue)
            {
                // Without a matching CRS, a Latitude/Longitude column pair switches the plan to Geographic mode.
                int? lat = RoleColumn(roles, TreeSurveyColumnRole.Latitude);
                int? lon = RoleColumn(roles, TreeSurveyColumnRole.Longitude);
                if (lat.HasValue && lon.HasValue)
                {
                    // The detector can assign Latitude/Longitude alongside X/Y because exclusivity
                    // is per role, so both pairs may exist.
                    plan.PositionMode = TreeSurveyPositionMode.GeographicColumns;
                    plan.XColumn = lon;
                    plan.YColumn = lat;
                }
                else
                {
                    // Anything else numeric is a local survey origin.
                    plan.PositionMode = TreeSurveyPositionMode.ModelCoordinates;
                }
            }
        }

        return plan;
    }

    /// <summary>
    /// Converts every usable row of the file into tree records in document space. Rows without
    /// resolvable coordinates are skipped and counted in the log message.
    /// </summary>
    public static List<TreeSurveyRecord> ReadTrees(
        TreeSurveyImportPlan plan,
        CoordinateTransformer importTransformer,
        double metersToDoc,
        Action<string> logger = null,
        System.Threading.CancellationToken token = default)
    {
        List<TreeSurveyRecord> records = new();
        // A missing plan or file returns an empty list without logging.
        if (plan == null || string.IsNullOrWhiteSpace(plan.FilePath) || !File.Exists(plan.FilePath))
        {
            return records;
        }

        CoordinateTransformer sourceTransformer = CreateSourceTransformer(plan);
        // This also covers a projected plan with no EPSG code, which gets a null transformer too.
        if (plan.PositionMode == TreeSurveyPositionMode.ProjectedCrs && sourceTransformer == null)
        {
            logger?.Invoke($"Tree survey: could not resolve EPSG:{plan.SourceCrsEpsgCode} for {Path.GetFileName(plan.FilePath)}; skipping file.");
            return records;
        }

        string fileName = Path.GetFileName(plan.FilePath);
        // Counts every data row, including rows skipped for missing coordinates, so a tree's seed
        // depends on its row position in the file, not on how many earlier rows were usable.
        int dataRowIndex = 0;
        int skippedNoPosition = 0;
        foreach (string[] row in DelimitedTableReader.ReadRows(
                     plan.FilePath, plan.Delimiter, plan.HasHeaderRow, -1, token))
        {
            // Cancellation throws instead of returning the trees read so far.
            token.ThrowIfCancellationRequested();
            int rowIndex = dataRowIndex++;
            if (!TryResolvePosition(plan, row, sourceTransformer, out double x, out double y, out bool isGeographic))
            {
                skippedNoPosition++;
                continue;
            }

            // Geographic positions are Earth-referenced and are converted to model space;
            // local positions are already model space.
            double sceneX = x;
            double sceneY = y;
            // True for geographic columns and for projected rows, which TryResolvePosition has
            // already turned into lon/lat.
            if (isGeographic)
            {
                Vector3d model = importTransformer.WorldToModel(new Vector3d(x, y, 0d));
                sceneX = model.X;
                sceneY = model.Y;
            }

            // Scaling comes after model conversion; for example model X 12.5 with metersToDoc 1000
            // gives X 12500.
            records.Add(new TreeSurveyRecord
            {
                Parameters = BuildTreeParameters(plan, row, fileName, rowIndex, metersToDoc),
                X = sceneX * metersToDoc,
                Y = sceneY * metersToDoc,
                Attributes = CollectAttributes(plan, row),
            });
        }

        logger?.Invoke(skippedNoPosition > 0
            ? $"Read {records.Count} trees from {fileName} ({skippedNoPosition} without coordinates)."
            : $"Read {records.Count} trees from {fileName}.");
        return records;
    }

    /// <summary>Resolves positions only (no tree parameters) for the importer's live preview.</summary>
    public static TreeSurveyPreview ComputePreview(
        TreeSurveyImportPlan plan,
        IReadOnlyList<string[]> rows,
        double siteLat,
        double siteLon,
        double extentMeters)
    {
        TreeSurveyPreview preview = new();
        CoordinateTransformer sourceTransformer = CreateSourceTransformer(plan);
        if (plan.PositionMode == TreeSurveyPositionMode.ProjectedCrs && sourceTransformer == null)
        {
            // Separates an EPSG code that failed to resolve from a plan that never had one.
            preview.Error = plan.SourceCrsEpsgCode.HasValue
                ? $"Could not resolve EPSG:{plan.SourceCrsEpsgCode}."
                : "No coordinate system selected.";
            return preview;
        }

        // A site at exactly (0, 0) is treated as having no site location; model-coordinate plans
        // are never extent-checked.
        bool canCheckExtent = plan.PositionMode != TreeSurveyPositionMode.ModelCoordinates && (siteLat != 0d || siteLon != 0d);
        int inside = 0;
        foreach (string[] row in rows)
        {
            preview.TotalRows++;
            if (!TryResolvePosition(plan, row, sourceTransformer, out double x, out double y, out bool isGeographic))
            {
                preview.MissingPosition++;
                continue;
            }
            preview.Importable++;
            // HaversineMeters takes latitude first, so y (lat) comes before x (lon).
            if (canCheckExtent && isGeographic && HaversineMeters(siteLat, siteLon, y, x) <= extentMeters)
            {
                inside++;
            }
        }

        // Null tells the importer the extent check did not run, as opposed to zero trees inside.
        preview.WithinExtent = canCheckExtent ? inside : null;
        return preview;
    }

    // Heuristic CRS guess: a file exported in a local grid only lands within tens of kilometres of the
    // site once projected with its true CRS, while a wrong guess lands thousands of kilometres away.
    private static int? SuggestSourceCrs(DelimitedTable table, int xCol, int yCol, double siteLat, double siteLon)
    {
        // A NaN site or one at exactly (0, 0) gives no suggestion.
        if (double.IsNaN(siteLat) || double.IsNaN(siteLon) || (siteLat == 0d && siteLon == 0d))
        {
            return null;
        }

        // Takes the first five rows whose X and Y both parse; rows that fail are passed over
        // without counting.
        List<(double x, double y)> samples = new();
        foreach (string[] row in table.Rows)
        {
            if (TryCoordinate(row, xCol, out var x) && TryCoordinate(row, yCol, out var y))
            {
                samples.Add((x, y));
            }
            if (samples.Count >= 5)
            {
                break;
            }
        }
        if (samples.Count == 0)
        {
            return null;
        }

        int? best = null;
        double bestDistance = CrsMatchMaxDistanceMeters;
        // Scores each projected preset by the mean distance from the site to its projected
        // samples; the smallest mean under the 50 km limit wins and the strict comparison keeps
        // the earlier preset on a tie. Example: means of 1200 km and 800 m pick the second; means
        // of 60 km and 70 km pick none.
        foreach (CoordinateReferenceSystemInfo candidate in CoordinateReferenceSystemCatalog.GetRecommendedPresets(siteLat, siteLon))
        {
            if (!candidate.IsProjected)
            {
                continue;
            }
            CoordinateTransformer transformer = TryCreateTransformer(candidate.EpsgCode);
            if (transformer == null)
            {
                continue;
            }
            double total = 0d;
            int counted = 0;
            foreach ((double x, double y) in samples)
            {
                (double lon, double lat)? world = SafeProjectedToWorld(transformer, x, y);
                // Samples that fail to project leave the mean, so one projectable sample can
                // decide a candidate.
                if (world == null)
                {
                    continue;
                }
                total += HaversineMeters(siteLat, siteLon, world.Value.lat, world.Value.lon);
                counted++;
            }
            if (counted > 0 && total / counted < bestDistance)
            {
                bestDistance = total / counted;
                best = candidate.EpsgCode;
            }
        }
        return best;
    }

    private static bool TryResolvePosition(
        TreeSurveyImportPlan plan, string[] row, CoordinateTransformer sourceTransformer,
        out double x, out double y, out bool isGeographic)
    {
        // Outputs are zeroed so a false return leaves defined values.
        x = y = 0d;
        isGeographic = false;
        // A row needs both plan columns set and both cells parsing as coordinates; a = X cell, b =
        // Y cell.
        if (!plan.XColumn.HasValue || !plan.YColumn.HasValue ||
            !TryCoordinate(row, plan.XColumn.Value, out double a) ||
            !TryCoordinate(row, plan.YColumn.Value, out double b))
        {
            return false;
        }

        switch (plan.PositionMode)
        {
            case TreeSurveyPositionMode.ModelCoordinates:
                x = a;
                y = b;
                return true;
            case TreeSurveyPositionMode.GeographicColumns:
                // Out-of-range longitude or latitude, or exactly (0, 0), counts as no position.
                if (Math.Abs(a) > 180d || Math.Abs(b) > 90d || (a == 0d && b == 0d))
                {
                    return false;
                }
                x = a;
                y = b;
                isGeographic = true;
                return true;
            // Covers ProjectedCrs; a missing transformer or failed projection rejects the row.
            default:
                (double lon, double lat)? world = sourceTransformer == null
                    ? null
                    : SafeProjectedToWorld(sourceTransformer, a, b);
                if (world == null)
                {
                    return false;
                }
                x = world.Value.lon;
                y = world.Value.lat;
                isGeographic = true;
                return true;
        }
    }

    private static (double, double)? SafeProjectedToWorld(CoordinateTransformer transformer, double x, double y)
    {
        try
        {
            // Multiplies file units by the CRS's metres-per-unit before projecting, so a CRS whose
            // unit is metres leaves values unchanged; the result's X is longitude and Y latitude.
            Vector3d world = transformer.ProjectedToWorld(new Vector3d(
                x * transformer.ProjectedUnitMetersPerUnit,
                y * transformer.ProjectedUnitMetersPerUnit,
                0d));
            // Non-finite or out-of-range lon/lat is returned as null, as is any exception, so
            // callers only test for null.
            return double.IsFinite(world.X) && double.IsFinite(world.Y) && Math.Abs(world.X) <= 180d && Math.Abs(world.Y) <= 90d
                ? (world.X, world.Y)
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static CoordinateTransformer CreateSourceTransformer(TreeSurveyImportPlan plan)
    {
        // Only projected plans with an EPSG code get a transformer; every other mode gets null.
        return plan != null && plan.PositionMode == TreeSurveyPositionMode.ProjectedCrs && plan.SourceCrsEpsgCode.HasValue
            ? TryCreateTransformer(plan.SourceCrsEpsgCode.Value)
            : null;
    }

    private static CoordinateTransformer TryCreateTransformer(int epsgCode)
    {
        try
        {
            // Only codes the catalog knows as projected systems produce a transformer.
            if (!CoordinateReferenceSystemCatalog.TryGetProjected(epsgCode, out CoordinateReferenceSystemInfo system))
            {
                return null;
            }
            CoordinateTransformer transformer = new();
            transformer.UpdateCoordinateReferenceSystem(system);
            return transformer;
        }
        catch
        {
            return null; // an unrecognised EPSG code is a per-file condition, not an app error
        }
    }

    private static TreeParameters BuildTreeParameters(
        TreeSurveyImportPlan plan, string[] row, string fileName, int rowIndex, double metersToDoc)
    {
        // Starting from Default means fields not set below, such as crown style, keep their
        // default values.
        TreeParameters tp = TreeParameters.Default;

        // An empty or unparseable cell, or no height column, falls back to the plan's constant
        // before clamping.
        double height = ParseLength(row, plan.HeightColumn) ?? plan.HeightConstant;
        tp.Height = Math.Clamp(height, MinTreeHeightMeters, MaxTreeHeightMeters);

        double width = ParseLength(row, plan.WidthColumn) ?? plan.WidthConstant;
        // Width is capped at 2.5 × the clamped height; for example height 4 m and width 12 m give
        // min(12, 10) = 10 m.
        tp.CrownWidth = Math.Min(Math.Clamp(width, MinCrownDiameterMeters, MaxCrownDiameterMeters), tp.Height * 2.5);

        // The seed depends only on file name and row index, so re-importing the same file
        // reproduces each tree.
        tp.Seed = StableSeed($"{fileName}:{rowIndex}"); // reproducible variation per tree

        // Units are converted last so the clamps above stay in metres.
        tp.Height *= metersToDoc;
        tp.CrownWidth *= metersToDoc;
        return tp;
    }

    private static Dictionary<string, string> CollectAttributes(TreeSurveyImportPlan plan, string[] row)
    {
        // Created lazily so rows without attribute values carry null.
        Dictionary<string, string> attributes = null;
        foreach (TreeSurveyAttribute attribute in plan.Attributes)
        {
            if (string.IsNullOrWhiteSpace(attribute.Name))
            {
                continue;
            }
            // Cell returns null for a column beyond this row's length, which the next check drops.
            string value = Cell(row, attribute.ColumnIndex)?.Trim();
            if (string.IsNullOrEmpty(value) || TolerantValueParser.IsMissing(value))
            {
                continue;
            }
            attributes ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys ignore case, so a later attribute with the same name in other casing overwrites
            // the earlier value.
            attributes[attribute.Name] = value;
        }
        return attributes;
    }

    private static int? RoleColumn(IReadOnlyList<TreeSurveyColumnRole> roles, TreeSurveyColumnRole role)
    {
        // Returns the leftmost column with the role; the detector already keeps exclusive roles to
        // one column.
        for (int i = 0; i < roles.Count; i++)
        {
            if (roles[i] == role)
            {
                return i;
            }
        }
        return null;
    }

    private static string Cell(string[] row, int index)
    {
        return index >= 0 && index < row.Length ? row[index] : null;
    }

    private static bool TryCoordinate(string[] row, int index, out double value)
    {
        value = 0d;
        string text = Cell(row, index);
        return text != null && TolerantValueParser.TryParseCoordinate(text, out value);
    }

    private static double? ParseLength(string[] row, int? column)
    {
        if (!column.HasValue)
        {
            return null;
        }
        string text = Cell(row, column.Value);
        return text != null && TolerantValueParser.TryParseLength(text, out double value) ? value : null;
    }

    private static int StableSeed(string text)
    {
        // Overflow wraps instead of throwing; unlike string.GetHashCode, which .NET randomises per
        // process, this value is the same every run. Example: "a" gives 17 × 31 + 97 = 624.
        unchecked
        {
            int hash = 17;
            string safe = text ?? string.Empty;
            foreach (char c in safe)
            {
                hash = hash * 31 + c;
            }
            return hash;
        }
    }

    /// <summary>
    /// Great-circle distance on a sphere of radius 6371 km with degree inputs; one degree of
    /// latitude comes out near 111.2 km.
    /// </summary>
    private static double HaversineMeters(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = ToRadians(lat2 - lat1);
        double dLon = ToRadians(lon2 - lon1);
        double a = Math.Sin(dLat / 2d) * Math.Sin(dLat / 2d)
                 + Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) * Math.Sin(dLon / 2d) * Math.Sin(dLon / 2d);
        return 6371000d * 2d * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1d - a));
    }

    private static double ToRadians(double degrees) => degrees * Math.PI / 180d;
}
