/*
 * Streams points from LAS, LAZ, E57, PLY and delimited text files into a caller-supplied
 * IPointCloudSink. ReadIntoPointCloudData picks a reader by file extension. Each reader finds the
 * source CRS, from LAS variable-length records, E57 coordinate metadata or a sidecar file, and
 * builds a ConversionContext. For every decoded point it then runs the optional clip test, the
 * optional voxel filter and coordinate conversion before calling the sink's Add. Two sinks are
 * defined: PointCloudDataBuilder collects everything in memory for a Rhino PointCloud, and
 * StreamingPointCloudDataBuilder writes thread-local chunks to a paged asset while keeping a
 * bounded preview.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using syrarix.Core.Geolocation;
using syrarix.Utils;
using LASzip.Net;
using Rhino.Geometry;
using Uncodium.E57;

namespace syrarix.GIS
{
    /// <summary>
    /// All members are static and the class keeps no mutable static fields. Per-import state lives
    /// only in the sink, the filter and the ConversionContext created for each call.
    /// </summary>
    internal static class PointCloudImporter
    {
        /// <summary>
        /// 2^18 points. The class only declares it; callers pass it in as a proxy limit.
        /// </summary>
        internal const int StreamingProxyPointLimit = 262144;

        /// <summary>
        /// GeoTIFF identifiers looked for inside LAS variable-length records. The two tags are
        /// matched as record ids only when the user id is LASF_Projection. 3072 is the key searched
        /// for inside the GeoKey directory; its inline value is taken as an EPSG code.
        /// </summary>
        private const ushort GeoKeyDirectoryTag = 34735;
        private const ushort GeoAsciiParamsTag = 34737;
        private const ushort ProjectedCrsGeoKey = 3072;
        /// <summary>
        /// Matched on the record id alone, with any user id. ResolveLasCoordinateReferenceSystem
        /// also treats any record whose description contains "WKT" as WKT text.
        /// </summary>
        private const ushort CoordinateSystemWktRecordId = 2112;
        /// <summary>
        /// 2 reserved + 16 user id + 2 record id + 2 length + 32 description = 54 bytes. This is
        /// exactly what ReadLasVariableLengthRecords reads before each record body.
        /// </summary>
        private const int VlrHeaderLength = 54;
        /// <summary>
        /// 64 KiB. Passed as the first argument of the E57 reader configuration.
        /// </summary>
        private const int ReadChunkSize = 64 * 1024;
        /// <summary>
        /// Marks a point that has no color. ToColorRef only fills the low 24 bits, so any real
        /// color is non-negative and can never equal -1. CreateFinalColorRefs later turns this
        /// marker into black.
        /// </summary>
        private const int MissingColorRef = -1;
        /// <summary>
        /// Text that WritePointValueMetadata stores in the Rhino cloud's user dictionary. It tells
        /// readers of that dictionary that point values hold classification codes.
        /// </summary>
        private const string PointValueMetadata = "Point classification code";
        private const string ClassificationCountsMetadataKey = "syrarix.pointCloud.classificationCounts";
        /// <summary>
        /// Stored verbatim under the classification lookup key. The code never parses this text.
        /// </summary>
        private const string ClassificationLookup = "Common ASPRS classes: 0 Never classified; 1 Unassigned; 2 Ground; 3 Low vegetation; 4 Medium vegetation; 5 High vegetation; 6 Building; 7 Low point/noise; 8 Model key-point; 9 Water; 10 Rail; 11 Road surface; 12 Overlap; 13 Wire guard/shield; 14 Wire conductor/phase; 15 Transmission tower; 16 Wire connector; 17 Bridge deck; 18 High noise; 19-63 Reserved; 64-255 User defined";

        /// <summary>
        /// Case-insensitive, so ".LAZ" and ".Ply" pass. It must list the same extensions as the
        /// switch in ReadIntoPointCloudData, which throws NotSupportedException for any extension
        /// it lacks.
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".las", ".laz", ".e57", ".xyz", ".csv", ".txt", ".asc", ".pts", ".ply"
        };

        /// <summary>
        /// Accepts both the WKT1 form AUTHORITY["EPSG","1234"] and the WKT2 form ID["EPSG",1234],
        /// with or without quotes around the code. A run of 3 to 6 digits is captured in the group
        /// named code.
        /// </summary>
        private static readonly Regex EpsgAuthorityRegex = new Regex(
            "(?:AUTHORITY|ID)\\s*\\[\\s*\"EPSG\"\\s*,\\s*\"?(?<code>\\d{3,6})\"?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Anchored at the start of the text, so it only reads the outermost CRS keyword. For
        /// example, PROJCS["Grid A",GEOGCS["Geo B",...]] yields "Grid A", never "Geo B".
        /// </summary>
        private static readonly Regex WktNameRegex = new Regex(
            "^(?:COMPD_CS|PROJCS|GEOGCS|PROJCRS|GEODCRS|GEOGCRS)\\s*\\[\\s*\"(?<name>[^\"]+)\"",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Decides by extension only and never opens the file. Null or blank paths return false
        /// instead of throwing.
        /// </summary>
        public static bool IsSupportedFile(string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && SupportedExtensions.Contains(Path.GetExtension(path));
        }

        /// <summary>
        /// Header-only probe. It parses the LAS header and variable-length records but reads no
        /// point records. Non-LAS/LAZ paths, missing files and malformed headers all return Empty
        /// with a count of 0, so a failure looks the same as an empty file. LAZ uses the same
        /// uncompressed header, so one parser serves both.
        /// </summary>
        internal static PointCloudFileMetadata ReadMetadata(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return PointCloudFileMetadata.Empty;
            }

            string extension = Path.GetExtension(path);
            if (!string.Equals(extension, ".las", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(extension, ".laz", StringComparison.OrdinalIgnoreCase))
            {
                return PointCloudFileMetadata.Empty;
            }

            try
            {
                using FileStream stream = File.OpenRead(path);
                using BinaryReader reader = new BinaryReader(stream, Encoding.ASCII, true);
                LasHeader header = ReadLasHeader(stream, reader);
                return new PointCloudFileMetadata(header.PointCount);
            }
            catch
            {
                return PointCloudFileMetadata.Empty;
            }
        }

        /// <summary>
        /// Buffers the whole file in memory through a PointCloudDataBuilder, then converts it to a
        /// Rhino PointCloud. Returns null when no point survives clipping and filtering, because
        /// PointCloudData.ToRhinoPointCloud returns null for an empty set.
        /// </summary>
        public static PointCloud ReadAsRhinoPointCloud(
            string path,
            CoordinateTransformer targetTransformer,
            double metersToDoc,
            int? targetProjectionEpsgCode,
            Action<string> logger,
            Action<int, int> progress,
            System.Threading.CancellationToken token,
            syrarix.Core.GIS.Providers.ProjectedBounds? sourceClipBounds = null,
            syrarix.Core.GIS.Providers.BoundingBoxGeo? sourceGeographicClipBounds = null,
            int? fallbackSourceEpsgCode = null,
            PointCloudVoxelFilter filter = null)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Point-cloud path is empty.", nameof(path));
            }
            if (targetTransformer is null)
            {
                throw new ArgumentNullException(nameof(targetTransformer));
            }

            var builder = new PointCloudDataBuilder();
            ReadIntoPointCloudData(
                path,
                builder,
                targetTransformer,
                metersToDoc,
                targetProjectionEpsgCode,
                logger,
                progress,
                token,
                sourceClipBounds,
                sourceGeographicClipBounds,
                fallbackSourceEpsgCode,
                filter);

            return builder.ToPointCloudData().ToRhinoPointCloud();
        }

        /// <summary>
        /// Dispatches on the lower-cased extension and streams each accepted point into the sink;
        /// the sink owns all accumulation. Clip bounds and the fallback EPSG code reach only the
        /// LAS and LAZ readers. The E57, PLY and text readers take just the conversion inputs and
        /// the filter.
        /// </summary>
        internal static void ReadIntoPointCloudData(
            string path,
            IPointCloudSink builder,
            CoordinateTransformer targetTransformer,
            double metersToDoc,
            int? targetProjectionEpsgCode,
            Action<string> logger,
            Action<int, int> progress,
            System.Threading.CancellationToken token,
            syrarix.Core.GIS.Providers.ProjectedBounds? sourceClipBounds = null,
            syrarix.Core.GIS.Providers.BoundingBoxGeo? sourceGeographicClipBounds = null,
            int? fallbackSourceEpsgCode = null,
            PointCloudVoxelFilter filter = null)
        {
            if (builder is null)
            {
                throw new ArgumentNullException(nameof(builder));
            }
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Point-cloud path is empty.", nameof(path));
            }

            string extension = Path.GetExtension(path).ToLowerInvariant();
            switch (extension)
            {
                // A .las file may still hold LASzip-compressed records. ReadLasIntoPointCloudData
                // inspects the format byte and reroutes to the LASzip reader when needed.
                case ".las":
                    ReadLasIntoPointCloudData(path, builder, targetTransformer, metersToDoc, targetProjectionEpsgCode, logger, progress, token, sourceClipBounds, sourceGeographicClipBounds, fallbackSourceEpsgCode, filter);
                    break;
                case ".laz":
                    ReadLazIntoPointCloudData(path, builder, targetTransformer, metersToDoc, targetProjectionEpsgCode, logger, progress, token, sourceClipBounds, sourceGeographicClipBounds, fallbackSourceEpsgCode, filter);
                    break;
                case ".e57":
                    ReadE57IntoPointCloudData(path, builder, targetTransformer, metersToDoc, targetProjectionEpsgCode, logger, progress, token, filter);
                    break;
                case ".ply":
                    ReadPlyIntoPointCloudData(path, builder, targetTransformer, metersToDoc, targetProjectionEpsgCode, logger, progress, token, filter);
                    break;
                case ".pts":
                case ".xyz":
                case ".csv":
                case ".txt":
                case ".asc":
                    // All five text extensions share one reader. The extension only changes how
                    // fields are split (.csv) and whether a leading point count is accepted
                    // (.pts).
                    ReadTextIntoPointCloudData(path, builder, targetTransformer, metersToDoc, targetProjectionEpsgCode, logger, progress, token, filter);
                    break;
                default:
                    throw new NotSupportedException($"Unsupported point-cloud format '{extension}'.");
            }
        }

        /// <summary>
        /// Decodes uncompressed LAS records straight from the file stream, reusing one record-sized
        /// buffer. For each record it reads three scaled 32-bit coordinates, tests the clip,
        /// decodes optional RGB and classification at per-format offsets, then filters and converts
        /// the point.
        /// </summary>
        private static void ReadLasIntoPointCloudData(
            string path,
            IPointCloudSink builder,
            CoordinateTransformer targetTransformer,
            double metersToDoc,
            int? targetProjectionEpsgCode,
            Action<string> logger,
            Action<int, int> progress,
            System.Threading.CancellationToken token,
            syrarix.Core.GIS.Providers.ProjectedBounds? sourceClipBounds,
            syrarix.Core.GIS.Providers.BoundingBoxGeo? sourceGeographicClipBounds,
            int? fallbackSourceEpsgCode,
            PointCloudVoxelFilter filter)
        {
            using FileStream stream = File.OpenRead(path);
            using BinaryReader reader = new BinaryReader(stream, Encoding.ASCII, true);
            LasHeader header = ReadLasHeader(stream, reader);
            // When the high bit of the point-format byte is set, the records are compressed and
            // fixed-offset decoding would read garbage. Those files go to the LASzip reader, which
            // reopens the file by path.
            if ((header.PointFormatRaw & 0x80) != 0)
            {
                ReadLasZipIntoPointCloudData(
                    path,
                    header,
                    builder,
                    targetTransformer,
                    metersToDoc,
                    targetProjectionEpsgCode,
                    logger,
                    progress,
                    token,
                    sourceClipBounds,
                    sourceGeographicClipBounds,
                    fallbackSourceEpsgCode,
                    filter);
                return;
            }

            // The low six bits give the point-format id used for the RGB and classification
            // offsets.
            int pointFormatId = header.PointFormatRaw & 0x3F;
            // Every record starts with three 32-bit integers for X, Y and Z, so at least 12 bytes
            // are needed before any coordinate can be read.
            if (header.PointRecordLength < 12)
            {
                throw new InvalidDataException("LAS point record length is too small.");
            }
            // Point indices and progress are int-based, so counts above int.MaxValue are refused
            // before any point is read.
            if (header.PointCount > int.MaxValue)
            {
                throw new NotSupportedException($"LAS file has {header.PointCount:n0} points; this importer supports up to {int.MaxValue:n0} points per file.");
            }

            // A CRS found in the file's own records wins. The fallback EPSG code is used only when
            // the file yields none. When neither exists, CreateConversion logs that raw
            // coordinates are kept.
            ConversionContext conversion = CreateConversion(
                ResolveOrFallbackCoordinateReferenceSystem(ResolveLasCoordinateReferenceSystem(header.VariableLengthRecords), fallbackSourceEpsgCode),
                targetTransformer,
                metersToDoc,
                targetProjectionEpsgCode,
                logger,
                "LAS",
                path);

            int pointCount = (int)header.PointCount;
            // One buffer is sized to the declared record length and reused for every point. Any
            // extra bytes beyond the fields read here are simply ignored.
            byte[] pointRecord = new byte[header.PointRecordLength];
            // Both offsets are -1 when the format lacks the field or the record is too short to
            // hold it, and the loop then skips that decode.
            int classificationOffset = GetLasClassificationOffset(pointFormatId, header.PointRecordLength);
            int rgbOffset = GetLasRgbOffset(pointFormatId, header.PointRecordLength);
            // Seeks past the header and variable-length records. ReadLasHeader left the stream
            // positioned inside the record area.
            stream.Position = header.PointDataOffset;
            for (int i = 0; i < pointCount; i++)
            {
                // 0x3FFF masks 14 bits, so cancellation and progress run once every 16,384 points,
                // starting with point 0.
                if ((i & 0x3FFF) == 0)
                {
                    token.ThrowIfCancellationRequested();
                    progress?.Invoke(i, pointCount);
                }

                ReadExactly(stream, pointRecord);
                // Raw integers are scaled and offset per axis. For example, raw 123456 with scale
                // 0.01 and offset 500000 gives 501234.56.
                double x = BinaryPrimitives.ReadInt32LittleEndian(pointRecord.AsSpan(0, 4)) * header.XScale + header.XOffset;
                double y = BinaryPrimitives.ReadInt32LittleEndian(pointRecord.AsSpan(4, 4)) * header.YScale + header.YOffset;
                double z = BinaryPrimitives.ReadInt32LittleEndian(pointRecord.AsSpan(8, 4)) * header.ZScale + header.ZOffset;
                // The clip test uses the unscaled source X/Y before unit conversion. Points
                // outside it are skipped before color and class are decoded and are never shown to
                // the voxel filter.
                if (!IsInsideSourceClip(x, y, conversion, sourceClipBounds, sourceGeographicClipBounds))
                {
                    continue;
                }

                Color? color = null;
                if (rgbOffset >= 0 && TryReadLasColor(pointRecord, rgbOffset, out Color rgbColor))
                {
                    color = rgbColor;
                }

                // Formats with no classification field report class 0.
                byte pointValue = classificationOffset >= 0
                    ? ReadLasClassification(pointRecord, classificationOffset, pointFormatId)
                    : (byte)0;
                // The voxel filter sees the point only scaled to document units, with no CRS
                // transform. Its grid therefore follows source axes, and the CRS conversion runs
                // only for points the filter accepts.
                Point3d samplePoint = conversion.CreateFilterPoint(x, y, z);
                if (filter == null || filter.TryAccept(samplePoint))
                {
                    builder.Add(
                        conversion.Convert(x, y, z),
                        pointValue,
                        color);
                }
            }

            // Reports completion even when points were clipped or filtered out, so progress always
            // ends at the total.
            progress?.Invoke(pointCount, pointCount);
        }

        /// <summary>
        /// LASzip handles the points, but this method still parses the header itself. That gives
        /// ReadLasZipIntoPointCloudData the variable-length records it needs for CRS detection.
        /// </summary>
        private static void ReadLazIntoPointCloudData(
            string path,
            IPointCloudSink builder,
            CoordinateTransformer targetTransformer,
            double metersToDoc,
            int? targetProjectionEpsgCode,
            Action<string> logger,
            Action<int, int> progress,
            System.Threading.CancellationToken token,
            syrarix.Core.GIS.Providers.ProjectedBounds? sourceClipBounds,
            syrarix.Core.GIS.Providers.BoundingBoxGeo? sourceGeographicClipBounds,
            int? fallbackSourceEpsgCode,
            PointCloudVoxelFilter filter)
        {
            using FileStream stream = File.OpenRead(path);
            using BinaryReader reader = new BinaryReader(stream, Encoding.ASCII, true);
            LasHeader header = ReadLasHeader(stream, reader);
            ReadLasZipIntoPointCloudData(
                path,
                header,
                builder,
                targetTransformer,
                metersToDoc,
                targetProjectionEpsgCode,
                logger,
                progress,
                token,
                sourceClipBounds,
                sourceGeographicClipBounds,
                fallbackSourceEpsgCode,
                filter);
        }

        /// <summary>
        /// Shared by compressed .las and .laz input. The CRS comes from the header parsed by this
        /// class, while point records come from the LASzip reader, which is always closed in the
        /// finally block even when a read throws.
        /// </summary>
        private static void ReadLasZipIntoPointCloudData(
            string path,
            LasHeader parsedHeader,
            IPointCloudSink builder,
            CoordinateTransformer targetTransformer,
            double metersToDoc,
            int? targetProjectionEpsgCode,
            Action<string> logger,
            Action<int, int> progress,
            System.Threading.CancellationToken token,
            syrarix.Core.GIS.Providers.ProjectedBounds? sourceClipBounds,
            syrarix.Core.GIS.Providers.BoundingBoxGeo? sourceGeographicClipBounds,
            int? fallbackSourceEpsgCode,
            PointCloudVoxelFilter filter)
        {
            ConversionContext conversion = CreateConversion(
                ResolveOrFallbackCoordinateReferenceSystem(ResolveLasCoordinateReferenceSystem(parsedHeader.VariableLengthRecords), fallbackSourceEpsgCode),
                targetTransformer,
                metersToDoc,
                targetProjectionEpsgCode,
                logger,
                "LAS/LAZ",
                path);

            var reader = new LASzip.Net.laszip();
            try
            {
                // A non-zero return means failure. The reader's error text becomes the exception
                // message.
                if (reader.open_reader(path, out bool isCompressed) != 0)
                {
                    throw new InvalidDataException(reader.error);
                }

                laszip_header header = reader.header_pointer;
                // The 64-bit count is used when non-zero; otherwise the legacy 32-bit count is
                // used, as in ReadLasHeader.
                ulong rawPointCount = header.extended_number_of_point_records > 0
                    ? (ulong)header.extended_number_of_point_records
                    : (ulong)header.number_of_point_records;
                if (rawPointCount > int.MaxValue)
                {
                    throw new NotSupportedException($"LAZ file has {rawPointCount:n0} points; this importer supports up to {int.MaxValue:n0} points per file.");
                }
                int pointCount = (int)rawPointCount;
                // A three-element buffer reused for every point and filled by get_coordinates with
                // x, y, z.
                double[] coords = new double[3];
                // Fetched once, before the loop. The loop reads its rgb and classification after
                // each read_point, so it must refer to the reader's current point rather than a
                // copy.
                laszip_point point = reader.point_pointer;
                int pointFormatId = header.point_data_format & 0x3F;
                // LASzip exposes rgb on every point, so the point format decides whether those
                // values are real.
                bool hasRgb = LasPointFormatHasRgb(pointFormatId);
                for (int i = 0; i < pointCount; i++)
                {
                    if ((i & 0x3FFF) == 0)
                    {
                        token.ThrowIfCancellationRequested();
                        progress?.Invoke(i, pointCount);
                    }

                    if (reader.read_point() != 0)
                    {
                        throw new InvalidDataException(reader.error);
                    }

                    if (reader.get_coordinates(coords) != 0)
                    {
                        throw new InvalidDataException(reader.error);
                    }

                    if (!IsInsideSourceClip(coords[0], coords[1], conversion, sourceClipBounds, sourceGeographicClipBounds))
                    {
                        continue;
                    }

                    Color? color = null;
                    // An all-zero RGB triple counts as no color, so the point gets the missing
                    // marker.
                    if (hasRgb && TryCreateLasColor(point.rgb, out Color rgbColor))
                    {
                        color = rgbColor;
                    }

                    // The point-format id decides whether the extended classification byte is
                    // considered.
                    byte pointValue = ReadLasZipClassification(point, pointFormatId);
                    Point3d samplePoint = conversion.CreateFilterPoint(coords[0], coords[1], coords[2]);
                    if (filter == null || filter.TryAccept(samplePoint))
                    {
                        builder.Add(
                            conversion.Convert(coords[0], coords[1], coords[2]),
                            pointValue,
                            color);
                    }
                }

                progress?.Invoke(pointCount, pointCount);
            }
            finally
            {
                reader.close_reader();
            }
        }

        /// <summary>
        /// Reads every scan in an E57 file chunk by chunk. Only warnings from the E57 log are
        /// forwarded, prefixed "E57: ". No clip bounds or fallback EPSG code apply here. The CRS
        /// comes solely from the file's coordinate metadata text.
        /// </summary>
        private static void ReadE57IntoPointCloudData(
            string path,
            IPointCloudSink builder,
            CoordinateTransformer targetTransformer,
            double metersToDoc,
            int? targetProjectionEpsgCode,
            Action<string> logger,
            Action<int, int> progress,
            System.Threading.CancellationToken token,
            PointCloudVoxelFilter filter)
        {
            using var file = E57Reader.Deserialize(path, new Log(entry =>
            {
                if (entry.Level == LogLevel.Warning)
                {
                    logger?.Invoke("E57: " + entry.Message);
                }
            }));

            // Null-safe all the way down, so a file with no scan section imports zero points
            // rather than failing.
            Data3d[] scans = file.Root?.Data3d?.Children ?? Array.Empty<Data3d>();
            // The total is summed over all scans so it can be checked against the int limit and
            // used as the progress total. Null scans or point sets count as 0.
            long rawPointCount = scans.Sum(scan => scan?.Points?.RecordCount ?? 0);
            if (rawPointCount > int.MaxValue)
            {
                throw new NotSupportedException($"E57 file has {rawPointCount:n0} points; this importer supports up to {int.MaxValue:n0} points per file.");
            }
            ConversionContext conversion = CreateConversion(
                ResolveCoordinateReferenceSystemText(file.Root?.CoordinateMetadata?.Value),
                targetTransformer,
                metersToDoc,
                targetProjectionEpsgCode,
                logger,
                "E57",
                path);
            // ReadChunkSize sets the first argument. The flags control what the reader decodes per
            // chunk.
            var config = new E57ReaderConfig(ReadChunkSize, true, true, false, false, false, false);
            int totalPoints = (int)rawPointCount;
            int readSoFar = 0;
            // Cancellation is checked between scans and between chunks, not inside the per-point
            // loop, so a chunk always finishes once started.
            foreach (Data3d scan in scans)
            {
                token.ThrowIfCancellationRequested();
                foreach (Data3dChunk chunk in scan.EnumerateData(file.Origin, config))
                {
                    token.ThrowIfCancellationRequested();
                    // Positions arrive as one flat array of x,y,z triples. Point i starts at index
                    // i*3, and the same offset indexes the color byte triples.
                    double[] positions = chunk.ComputePositions(true, true);
                    byte[] colors = chunk.HasColors ? chunk.ComputeColors() : null;
                    // The classification buffer is sized to the chunk's element count and filled
                    // by ExtractClassifications only when the chunk carries classes.
                    byte[] classifications = chunk.HasClassifications ? new byte[chunk.ElementCount] : null;
                    if (classifications != null)
                    {
                        chunk.ExtractClassifications(classifications);
                    }

                    for (int i = 0; i < chunk.ElementCount; i++)
                    {
                        int offset = i * 3;
                        // Stops early if the position array holds fewer triples than ElementCount
                        // reports.
                        if (offset + 2 >= positions.Length)
                        {
                            break;
                        }

                        double x = positions[offset];
                        double y = positions[offset + 1];
                        double z = positions[offset + 2];
                        // Points with NaN or infinite coordinates are dropped before filtering.
                        if (!IsFinitePoint(x, y, z))
                        {
                            continue;
                        }

                        Point3d samplePoint = conversion.CreateFilterPoint(x, y, z);
                        if (filter != null && !filter.TryAccept(samplePoint))
                        {
                            continue;
                        }

                        // Uses class 0 when the chunk has no classifications or the buffer is
                        // shorter than the element index.
                        int pointValue = classifications == null || i >= classifications.Length ? 0 : classifications[i];

                        // Color is attached only when a full byte triple exists at this point's
                        // offset. Otherwise the point is added with no color.
                        if (colors != null && offset + 2 < colors.Length)
                        {
                            builder.Add(conversion.Convert(x, y, z), pointValue, Color.FromArgb(colors[offset], colors[offset + 1], colors[offset + 2]));
                        }
                        else
                        {
                            builder.Add(conversion.Convert(x, y, z), pointValue, null);
                        }
                    }

                    // Progress advances by the chunk's full element count, including dropped
                    // points, and is capped at the precomputed total.
                    readSoFar += chunk.ElementCount;
                    progress?.Invoke(Math.Min(readSoFar, totalPoints), totalPoints);
                }
            }

            progress?.Invoke(totalPoints, totalPoints);
        }

        /// <summary>
        /// Reads delimited text line by line. Blank lines and lines starting with # or // are
        /// ignored. The first remaining line may be a PTS point count or a header row. Later rows
        /// are parsed against a column layout fixed once, either from the header names or from the
        /// first data row's field count.
        /// </summary>
        private static void ReadTextIntoPointCloudData(
            string path,
            IPointCloudSink builder,
            CoordinateTransformer targetTransformer,
            double metersToDoc,
            int? targetProjectionEpsgCode,
            Action<string> logger,
            Action<int, int> progress,
            System.Threading.CancellationToken token,
            PointCloudVoxelFilter filter)
        {
            ConversionContext conversion = CreateConversion(
                ReadSidecarCoordinateReferenceSystem(path),
                targetTransformer,
                metersToDoc,
                targetProjectionEpsgCode,
                logger,
                "Text point cloud",
                path);
            // The last argument lets StreamReader switch from UTF-8 when the file starts with a
            // byte-order mark.
            using var reader = new StreamReader(path, Encoding.UTF8, true);
            // Stays null until a header names the columns or the first data row sets them by
            // count. From then on it is reused for every row.
            TextPointLayout layout = null;
            string extension = Path.GetExtension(path);
            // Set only by a PTS count line and used as the progress total. It stays 0 when there
            // is none, so interim progress then reports a total of 0.
            int expectedCount = 0;
            int acceptedOrDecoded = 0;
            // Only the first content line is tested as a possible count or header row. Later text
            // rows that fail to parse are skipped silently.
            bool headerTokenPending = true;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line) || IsCommentLine(line))
                {
                    continue;
                }

                string[] fields = SplitTextFields(line, extension);
                if (fields.Length == 0)
                {
                    continue;
                }

                if (headerTokenPending)
                {
                    headerTokenPending = false;
                    // A .pts file may begin with a lone integer giving the point count. That line
                    // is consumed and is never read as a point.
                    if (string.Equals(extension, ".pts", StringComparison.OrdinalIgnoreCase)
                        && fields.Length == 1
                        && int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int ptsCount))
                    {
                        expectedCount = ptsCount;
                        continue;
                    }

                    // A true result consumes the line. The layout may still be null when the row
                    // had non-numeric tokens without x, y and z names; the first data row then
                    // supplies the layout by field count.
                    if (TryCreateHeaderLayout(fields, out layout))
                    {
                        continue;
                    }
                }

                // The layout is built once from the first data row's field count. A later row with
                // a different count is still read by the same column positions.
                layout ??= TextPointLayout.FromFieldCount(fields.Length);
                // Rows that fail to parse, such as missing columns, non-numeric values or
                // non-finite coordinates, are dropped and not counted.
                if (TryReadTextPoint(fields, layout, out double x, out double y, out double z, out double pointValue, out Color? color))
                {
                    Point3d samplePoint = conversion.CreateFilterPoint(x, y, z);
                    if (filter == null || filter.TryAccept(samplePoint))
                    {
                        builder.Add(conversion.Convert(x, y, z), pointValue, color);
                    }
                    // Counts every decoded point, including ones the voxel filter rejected, so the
                    // 16,384-point cancellation cadence follows file progress, not output size.
                    acceptedOrDecoded++;
                    if ((acceptedOrDecoded & 0x3FFF) == 0)
                    {
                        token.ThrowIfCancellationRequested();
                        progress?.Invoke(acceptedOrDecoded, expectedCount);
                    }
                }
            }

            // Finishes at the PTS count when one was given. Otherwise it reports the number of
            // decoded points as both current and total.
            progress?.Invoke(expectedCount > 0 ? expectedCount : acceptedOrDecoded, expectedCount > 0 ? expectedCount : acceptedOrDecoded);
        }

        /// <summary>
        /// The CRS can only come from a sidecar file beside the .ply. The header is read byte by
        /// byte so the stream is left exactly at the first vertex byte, which the ASCII or binary
        /// vertex reader then consumes.
        /// </summary>
        private static void ReadPlyIntoPointCloudData(
            string path,
            IPointCloudSink builder,
            CoordinateTransformer targetTransformer,
            double metersToDoc,
            int? targetProjectionEpsgCode,
            Action<string> logger,
            Action<int, int> progress,
            System.Threading.CancellationToken token,
            PointCloudVoxelFilter filter)
        {
            ConversionContext conversion = CreateConversion(
                ReadSidecarCoordinateReferenceSystem(path),
                targetTransformer,
                metersToDoc,
                targetProjectionEpsgCode,
                logger,
                "PLY",
                path);
            using FileStream stream = File.OpenRead(path);
            PlyHeader header = ReadPlyHeader(stream);
            // The vertex count is parsed as a long, so it is range-checked here before the int
            // casts in the vertex readers.
            if (header.VertexCount > int.MaxValue)
            {
                throw new NotSupportedException($"PLY file has {header.VertexCount:n0} vertices; this importer supports up to {int.MaxValue:n0} points per file.");
            }
            switch (header.Format)
            {
                case PlyFormat.Ascii:
                    ReadAsciiPlyVertices(stream, header, builder, conversion, progress, token, filter);
                    break;
                case PlyFormat.BinaryLittleEndian:
                    ReadBinaryPlyVertices(stream, header, builder, conversion, littleEndian: true, progress, token, filter);
                    break;
                case PlyFormat.BinaryBigEndian:
                    ReadBinaryPlyVertices(stream, header, builder, conversion, littleEndian: false, progress, token, filter);
                    break;
                default:
                    throw new InvalidDataException("Unsupported PLY format.");
            }
        }

        /// <summary>
        /// Reads one vertex per line until the header's vertex count is reached. Lines that do not
        /// parse or have no finite position still count toward that total, while blank and comment
        /// lines do not.
        /// </summary>
        private static void ReadAsciiPlyVertices(
            Stream stream,
            PlyHeader header,
            IPointCloudSink builder,
            ConversionContext conversion,
            Action<int, int> progress,
            System.Threading.CancellationToken token,
            PointCloudVoxelFilter filter)
        {
            // Opened with leaveOpen so the using block doesn't close the caller's FileStream. Its
            // read-ahead buffering is harmless because nothing else reads the stream afterwards.
            using var reader = new StreamReader(stream, Encoding.ASCII, false, 8192, true);
            int vertexCount = (int)header.VertexCount;
            PlyVertexLayout layout = PlyVertexLayout.Create(header.VertexProperties);
            int read = 0;
            while (read < vertexCount)
            {
                string line = reader.ReadLine();
                if (line is null)
                {
                    // A file shorter than the declared vertex count is an error rather than a
                    // partial import.
                    throw new EndOfStreamException("Unexpected end of PLY vertex data.");
                }

                if (string.IsNullOrWhiteSpace(line) || IsCommentLine(line))
                {
                    continue;
                }

                string[] fields = SplitWhitespaceFields(line);
                if (TryReadAsciiPlyVertex(fields, header.VertexProperties, layout, out double x, out double y, out double z, out double pointValue, out Color? color)
                    && IsFinitePoint(x, y, z))
                {
                    Point3d samplePoint = conversion.CreateFilterPoint(x, y, z);
                    if (filter == null || filter.TryAccept(samplePoint))
                    {
                        builder.Add(conversion.Convert(x, y, z), pointValue, color);
                    }
                }

                read++;
                if ((read & 0x3FFF) == 0)
                {
                    token.ThrowIfCancellationRequested();
                    progress?.Invoke(read, vertexCount);
                }
            }
            progress?.Invoke(vertexCount, vertexCount);
        }

        /// <summary>
        /// Reads fixed-layout binary vertices in either byte order. Every declared property,
        /// including list properties, must be consumed in order, or every later vertex would be
        /// read from the wrong offset.
        /// </summary>
        private static void ReadBinaryPlyVertices(
            Stream stream,
            PlyHeader header,
            IPointCloudSink builder,
            ConversionContext conversion,
            bool littleEndian,
            Action<int, int> progress,
            System.Threading.CancellationToken token,
            PointCloudVoxelFilter filter)
        {
            using var reader = new BinaryReader(stream, Encoding.ASCII, true);
            int vertexCount = (int)header.VertexCount;
            PlyVertexLayout layout = PlyVertexLayout.Create(header.VertexProperties);
            for (int read = 0; read < vertexCount; read++)
            {
                double x = 0;
                double y = 0;
                double z = 0;
                double? r = null;
                double? g = null;
                double? b = null;
                double? classification = null;

                // Properties are visited in declaration order. Each value lands in whichever
                // layout slot shares its index, and unmatched properties are read and discarded.
                for (int propertyIndex = 0; propertyIndex < header.VertexProperties.Count; propertyIndex++)
                {
                    PlyProperty property = header.VertexProperties[propertyIndex];
                    if (property.IsList)
                    {
                        // A list stores its count first, then count elements of the item type. The
                        // elements are skipped by seeking over count times the item size without
                        // decoding them.
                        int count = (int)ReadPlyScalar(reader, property.ListCountType, littleEndian);
                        SkipPlyScalars(reader, property.Type, littleEndian, count);
                        continue;
                    }

                    double value = ReadPlyScalar(reader, property.Type, littleEndian);
                    if (propertyIndex == layout.XIndex) x = value;
                    else if (propertyIndex == layout.YIndex) y = value;
                    else if (propertyIndex == layout.ZIndex) z = value;
                    else if (propertyIndex == layout.RedIndex) r = value;
                    else if (propertyIndex == layout.GreenIndex) g = value;
                    else if (propertyIndex == layout.BlueIndex) b = value;
                    else if (propertyIndex == layout.ClassificationIndex) classification = value;
                }

                // Without x, y and z properties, every vertex is still read to keep the stream
                // aligned, but none is added.
                if (layout.HasPosition && IsFinitePoint(x, y, z))
                {
                    Point3d samplePoint = conversion.CreateFilterPoint(x, y, z);
                    if (filter == null || filter.TryAccept(samplePoint))
                    {
                        // Color needs all three channels present; values are mapped to bytes by
                        // ToByte.
                        bool hasColor = TryCreateColor(r, g, b, out Color color);
                        builder.Add(
                            conversion.Convert(x, y, z),
                            NormalizeClassification(classification),
                            hasColor ? color : null);
                    }
                }

                // Fires at read 0 as well, so progress is reported before the first full batch.
                if ((read & 0x3FFF) == 0)
                {
                    token.ThrowIfCancellationRequested();
                    progress?.Invoke(read, vertexCount);
                }
            }
            progress?.Invoke(vertexCount, vertexCount);
        }

        /// <summary>
        /// Reads the fixed LAS header fields at their byte offsets: version at 24, sizes, offsets
        /// and counts from 94, and scales and offsets from 131. It then validates the point-data
        /// offset and loads all variable-length records. The same uncompressed header serves both
        /// LAS and LAZ.
        /// </summary>
        private static LasHeader ReadLasHeader(Stream stream, BinaryReader reader)
        {
            // 227 bytes is the smallest header this parser accepts. Shorter files cannot hold the
            // fields read below.
            if (stream.Length < 227)
            {
                throw new InvalidDataException("File is too small to be a LAS/LAZ file.");
            }

            stream.Position = 0;
            string signature = Encoding.ASCII.GetString(reader.ReadBytes(4));
            if (!string.Equals(signature, "LASF", StringComparison.Ordinal))
            {
                throw new InvalidDataException("File is not a LAS/LAZ file.");
            }

            // The version decides below whether the 64-bit point count field exists.
            stream.Position = 24;
            byte versionMajor = reader.ReadByte();
            byte versionMinor = reader.ReadByte();
            stream.Position = 94;
            ushort headerSize = reader.ReadUInt16();
            uint pointDataOffset = reader.ReadUInt32();
            uint vlrCount = reader.ReadUInt32();
            byte pointFormat = reader.ReadByte();
            ushort pointRecordLength = reader.ReadUInt16();
            uint legacyPointCount = reader.ReadUInt32();

            stream.Position = 131;
            double xScale = reader.ReadDouble();
            double yScale = reader.ReadDouble();
            double zScale = reader.ReadDouble();
            double xOffset = reader.ReadDouble();
            double yOffset = reader.ReadDouble();
            double zOffset = reader.ReadDouble();
            // The X and Y extent doubles are skipped. The following two doubles are kept as the Z
            // maximum and minimum.
            reader.ReadDouble(); // max x
            reader.ReadDouble(); // min x
            reader.ReadDouble(); // max y
            reader.ReadDouble(); // min y
            double zMax = reader.ReadDouble();
            double zMin = reader.ReadDouble();

            // The legacy 32-bit count is the default. It is replaced only when the header is new
            // enough and the 64-bit field is non-zero.
            ulong pointCount = legacyPointCount;
            // Versions 1.4 and later with a header of at least 375 bytes carry a 64-bit point
            // count at offset 247.
            if (versionMajor > 1 || (versionMajor == 1 && versionMinor >= 4 && headerSize >= 375))
            {
                stream.Position = 247;
                ulong extendedPointCount = reader.ReadUInt64();
                if (extendedPointCount > 0)
                {
                    pointCount = extendedPointCount;
                }
            }

            // Point data must start after the header and inside the file. Otherwise seeking to the
            // points, or bounding the record scan, would use nonsense offsets.
            if (headerSize < 227 || pointDataOffset <= headerSize || pointDataOffset > (ulong)stream.Length)
            {
                throw new InvalidDataException("LAS/LAZ header has invalid point-data offsets.");
            }

            var header = new LasHeader
            {
                HeaderSize = headerSize,
                PointDataOffset = pointDataOffset,
                VariableLengthRecordCount = vlrCount,
                PointFormatRaw = pointFormat,
                PointRecordLength = pointRecordLength,
                PointCount = pointCount,
                XScale = xScale,
                YScale = yScale,
                ZScale = zScale,
                XOffset = xOffset,
                YOffset = yOffset,
                ZOffset = zOffset,
                ZMin = zMin,
                ZMax = zMax,
            };

            // Leaves the stream positioned inside or after the record area, so callers must seek
            // to PointDataOffset before reading points.
            ReadLasVariableLengthRecords(stream, reader, header);
            return header;
        }

        /// <summary>
        /// Walks the records that sit between the header and the point data. A record whose header
        /// or body would cross PointDataOffset ends the walk quietly, keeping the records read so
        /// far. A body cut short by end of file throws instead.
        /// </summary>
        private static void ReadLasVariableLengthRecords(Stream stream, BinaryReader reader, LasHeader header)
        {
            stream.Position = header.HeaderSize;
            for (int i = 0; i < header.VariableLengthRecordCount; i++)
            {
                // Stops when even the 54-byte record header would run into point data.
                if (stream.Position + VlrHeaderLength > header.PointDataOffset)
                {
                    break;
                }

                // Reserved field, read only to advance the stream.
                reader.ReadUInt16();
                string userId = ReadFixedString(reader, 16);
                ushort recordId = reader.ReadUInt16();
                ushort length = reader.ReadUInt16();
                string description = ReadFixedString(reader, 32);
                // A body that would run into point data is not read, and no further records are
                // attempted.
                if (stream.Position + length > header.PointDataOffset)
                {
                    break;
                }

                byte[] data = reader.ReadBytes(length);
                if (data.Length != length)
                {
                    throw new EndOfStreamException("Unexpected end of LAS VLR data.");
                }

                header.VariableLengthRecords.Add(new LasVariableLengthRecord
                {
                    UserId = userId,
                    RecordId = recordId,
                    Description = description,
                    Data = data,
                });
            }
        }

        /// <summary>
        /// Builds a CRS from the projection records. An EPSG code comes from the GeoKey directory,
        /// a name from the GeoTIFF ASCII parameters, and WKT from records with the WKT id or a
        /// description mentioning WKT. When records repeat, the last WKT wins. A later GeoKey
        /// directory replaces the code only if it holds one.
        /// </summary>
        private static PointCloudCoordinateReferenceSystem ResolveLasCoordinateReferenceSystem(IReadOnlyList<LasVariableLengthRecord> records)
        {
            int? epsgCode = null;
            string wkt = null;
            string name = null;
            string geoAsciiText = null;
            foreach (LasVariableLengthRecord record in records)
            {
                if (IsProjectionRecord(record, GeoKeyDirectoryTag))
                {
                    // The ?? keeps an earlier code when a later directory has no usable projected
                    // key.
                    epsgCode = TryReadProjectedEpsgCode(record.Data) ?? epsgCode;
                }
                else if (IsProjectionRecord(record, GeoAsciiParamsTag))
                {
                    geoAsciiText = ReadNullTerminatedText(record.Data);
                }
                else if (record.RecordId == CoordinateSystemWktRecordId || record.Description.IndexOf("WKT", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    wkt = ReadNullTerminatedText(record.Data);
                }
            }

            // name starts null, so it is always taken from the ASCII parameters when they exist.
            // The first non-empty '|'-separated part is used; for example "|Grid A|extra" gives
            // "Grid A".
            if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(geoAsciiText))
            {
                name = geoAsciiText.Split('|').FirstOrDefault(part => !string.IsNullOrWhiteSpace(part))?.Trim();
            }

            // CreateCoordinateReferenceSystem can still fill a missing code or name from the WKT,
            // or return null when there is neither code nor WKT.
            return CreateCoordinateReferenceSystem(epsgCode, name, wkt);
        }

        /// <summary>
        /// Looks for a file with the same base name and a .prj, .wkt or .epsg extension, in that
        /// order, and uses the first one that exists. For example, /data/scan.xyz checks
        /// /data/scan.prj first. Returns null when none exists.
        /// </summary>
        private static PointCloudCoordinateReferenceSystem ReadSidecarCoordinateReferenceSystem(string path)
        {
            string basePath = Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path));
            string[] sidecars = { ".prj", ".wkt", ".epsg" };
            foreach (string extension in sidecars)
            {
                string sidecarPath = basePath + extension;
                if (File.Exists(sidecarPath))
                {
                    return ResolveCoordinateReferenceSystemText(File.ReadAllText(sidecarPath));
                }
            }

            return null;
        }

        /// <summary>
        /// Reads CRS text that may be a bare code or WKT. When the whole text is an optional "EPSG"
        /// prefix plus 3 to 6 digits, that number is the code. Otherwise an EPSG authority is
        /// searched inside the text. The text is kept as WKT only when it looks bracketed.
        /// </summary>
        private static PointCloudCoordinateReferenceSystem ResolveCoordinateReferenceSystemText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Trims nulls and whitespace so a trailing null or newline from a file or metadata
            // field doesn't break the whole-string match below.
            string value = text.Trim([(char)0, ' ', '\r', '\n', '\t']);
            int? epsgCode = null;
            Match codeMatch = Regex.Match(value, "(?:EPSG\\s*:?\\s*)?(?<code>\\d{3,6})", RegexOptions.IgnoreCase);
            // The match must cover the entire value. "EPSG:12345" or "12345" yields 12345, but in
            // "PROJCS[\"X\",...]" the first digit run is shorter than the text, so the WKT search
            // runs instead.
            if (codeMatch.Success && codeMatch.Value.Length == value.Length && int.TryParse(codeMatch.Groups["code"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedCode))
            {
                epsgCode = parsedCode;
            }
            else
            {
                epsgCode = TryReadWktEpsgCode(value);
            }

            // The first '[' must not be at index 0, since a keyword has to precede it, and a ']'
            // must follow. For example, "12345" gives no WKT, while "GEOGCS[...]" keeps the text.
            bool wktLike = value.IndexOf('[') > 0 && value.IndexOf(']') > value.IndexOf('[');
            return CreateCoordinateReferenceSystem(epsgCode, null, wktLike ? value : null);
        }

        /// <summary>
        /// Fills a missing name and EPSG code from the WKT when possible. A name alone does not
        /// count as a CRS: without a code or WKT the result is null.
        /// </summary>
        private static PointCloudCoordinateReferenceSystem CreateCoordinateReferenceSystem(int? epsgCode, string name, string wkt)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                name = TryReadWktName(wkt);
            }
            if (!epsgCode.HasValue)
            {
                epsgCode = TryReadWktEpsgCode(wkt);
            }

            if (!epsgCode.HasValue && string.IsNullOrWhiteSpace(wkt))
            {
                return null;
            }

            return new PointCloudCoordinateReferenceSystem
            {
                EpsgCode = epsgCode,
                Name = name,
                Wkt = wkt,
            };
        }

        /// <summary>
        /// The fallback code is used only when the file gave no CRS at all. A CRS found in the
        /// file, even one that cannot be used, is never overridden.
        /// </summary>
        private static PointCloudCoordinateReferenceSystem ResolveOrFallbackCoordinateReferenceSystem(PointCloudCoordinateReferenceSystem sourceCrs, int? fallbackSourceEpsgCode)
        {
            if (sourceCrs is not null || !fallbackSourceEpsgCode.HasValue)
            {
                return sourceCrs;
            }

            return CreateCoordinateReferenceSystem(fallbackSourceEpsgCode.Value, null, null);
        }

        /// <summary>
        /// Builds the per-file converter. It tries to build a source transformer and checks whether
        /// the source CRS already matches an unshifted, unrotated target. If neither works, it logs
        /// that raw coordinates will be imported, scaled by the source unit (1.0 here) and
        /// metersToDoc.
        /// </summary>
        private static ConversionContext CreateConversion(
            PointCloudCoordinateReferenceSystem sourceCrs,
            CoordinateTransformer targetTransformer,
            double metersToDoc,
            int? targetProjectionEpsgCode,
            Action<string> logger,
            string formatLabel,
            string path)
        {
            CoordinateTransformer sourceTransformer = CreateSourceTransformer(sourceCrs, logger, formatLabel, out double sourceUnitMeters);
            // Decided independently of the source transformer, so a matching EPSG code can skip
            // reprojection even when the catalog lookup also succeeded.
            bool useNativeTargetCoordinates = CanUseNativeTargetCoordinates(sourceCrs, targetTransformer, targetProjectionEpsgCode);
            if (sourceTransformer is null && !useNativeTargetCoordinates)
            {
                string fileName = Path.GetFileName(path);
                logger?.Invoke(sourceCrs is null
                    ? $"{fileName}: no point-cloud CRS found; importing raw coordinates."
                    : $"{fileName}: unsupported point-cloud CRS; importing raw coordinates.");
            }

            return new ConversionContext
            {
                SourceTransformer = sourceTransformer,
                SourceUnitMeters = sourceUnitMeters,
                TargetTransformer = targetTransformer,
                MetersToDoc = metersToDoc,
                UseNativeTargetCoordinates = useNativeTargetCoordinates,
            };
        }

        /// <summary>
        /// Builds a transformer for a projected source CRS. It tries the projected catalog entry
        /// for the EPSG code first, then a PROJCS or PROJCRS block pulled out of the WKT. Returns
        /// null, with sourceUnitMeters left at 1.0, when neither yields a projected definition;
        /// geographic-only CRSs therefore import as raw coordinates.
        /// </summary>
        private static CoordinateTransformer CreateSourceTransformer(PointCloudCoordinateReferenceSystem crs, Action<string> logger, string formatLabel, out double sourceUnitMeters)
        {
            sourceUnitMeters = 1.0;
            if (crs is null)
            {
                return null;
            }

            CoordinateReferenceSystemInfo info = null;
            if (crs.EpsgCode.HasValue && CoordinateReferenceSystemCatalog.TryGetProjected(crs.EpsgCode.Value, out CoordinateReferenceSystemInfo catalogInfo))
            {
                info = catalogInfo;
            }
            else
            {
                string projectedWkt = ExtractProjectedWkt(crs.Wkt);
                if (!string.IsNullOrWhiteSpace(projectedWkt))
                {
                    // A WKT-only CRS gets EPSG code 0, and a generated name when the CRS has none.
                    info = new CoordinateReferenceSystemInfo
                    {
                        EpsgCode = crs.EpsgCode ?? 0,
                        Name = crs.Name ?? $"{formatLabel} coordinate system",
                        Wkt = projectedWkt,
                        IsProjected = true,
                    };
                }
            }

            if (info is null)
            {
                return null;
            }

            var transformer = new CoordinateTransformer();
            transformer.UpdateCoordinateReferenceSystem(info);
            // The source transformer is set up with a zero origin and zero north angle, so no
            // local offset or rotation is configured on the source side.
            transformer.OriginPoint = new syrarix.Core.Geometry.Vector3d(0, 0, 0);
            transformer.ProjectNorthDegrees = 0;
            // Conversion factors multiply raw coordinates by this value to get meters. A
            // foot-based CRS, for example, would report about 0.3048 here.
            sourceUnitMeters = transformer.ProjectedUnitMetersPerUnit;
            string displayName = crs.EpsgCode.HasValue ? $"EPSG:{crs.EpsgCode.Value}" : crs.Name;
            logger?.Invoke($"{formatLabel} CRS: {displayName}");
            return transformer;
        }

        /// <summary>
        /// True only when source and target share an EPSG code and the target has zero rotation and
        /// a zero origin on all three axes. Raw coordinates then only need unit scaling, so the CRS
        /// round-trip is skipped.
        /// </summary>
        private static bool CanUseNativeTargetCoordinates(PointCloudCoordinateReferenceSystem sourceCrs, CoordinateTransformer targetTransformer, int? targetProjectionEpsgCode)
        {
            if (sourceCrs?.EpsgCode is null
                || !targetProjectionEpsgCode.HasValue
                || sourceCrs.EpsgCode.Value != targetProjectionEpsgCode.Value)
            {
                return false;
            }

            // Absolute tolerance of 1e-9 for north angle and origin components, so tiny floating
            // residues still count as zero.
            const double epsilon = 0.000000001;
            return Math.Abs(targetTransformer.ProjectNorthDegrees) <= epsilon
                && Math.Abs(targetTransformer.OriginPoint.X) <= epsilon
                && Math.Abs(targetTransformer.OriginPoint.Y) <= epsilon
                && Math.Abs(targetTransformer.OriginPoint.Z) <= epsilon;
        }

        /// <summary>
        /// Byte offset of the RGB triple inside a LAS record for each format that carries color;
        /// other formats give -1. The record must hold all 6 color bytes. For example, format 2
        /// needs at least 26 bytes, and a 24-byte record gives -1.
        /// </summary>
        private static int GetLasRgbOffset(int pointFormatId, int recordLength)
        {
            int offset = pointFormatId switch
            {
                2 => 20,
                3 => 28,
                5 => 28,
                7 => 30,
                8 => 30,
                10 => 30,
                _ => -1,
            };

            return offset >= 0 && recordLength >= offset + 6 ? offset : -1;
        }

        /// <summary>
        /// Classification sits at byte 15 in formats 0-5 and at byte 16 in formats 6-10; other ids
        /// give -1. The record must reach that byte.
        /// </summary>
        private static int GetLasClassificationOffset(int pointFormatId, int recordLength)
        {
            int offset = pointFormatId switch
            {
                >= 0 and <= 5 => 15,
                >= 6 and <= 10 => 16,
                _ => -1,
            };
            return offset >= 0 && recordLength > offset ? offset : -1;
        }

        /// <summary>
        /// In formats 0-5 the classification byte shares space with flag bits, so only the low 5
        /// bits are kept: 0x83 becomes 3. Formats 6 and later use the full byte.
        /// </summary>
        private static byte ReadLasClassification(byte[] pointRecord, int offset, int pointFormatId)
        {
            byte value = pointRecord[offset];
            return pointFormatId <= 5 ? (byte)(value & 0x1F) : value;
        }

        /// <summary>
        /// For formats 6 and later a non-zero extended classification wins. Otherwise the legacy
        /// field is used, which also covers files that fill only the legacy value.
        /// </summary>
        private static byte ReadLasZipClassification(laszip_point point, int pointFormatId)
        {
            if (point is null)
            {
                return 0;
            }

            return pointFormatId >= 6 && point.extended_classification != 0
                ? point.extended_classification
                : point.classification;
        }

        private static bool LasPointFormatHasRgb(int pointFormatId)
        {
            return pointFormatId is 2 or 3 or 5 or 7 or 8 or 10;
        }

        /// <summary>
        /// LAS stores each channel as an unsigned 16-bit little-endian value: red, green, blue in
        /// that order.
        /// </summary>
        private static bool TryReadLasColor(byte[] pointRecord, int offset, out Color color)
        {
            ushort red = BinaryPrimitives.ReadUInt16LittleEndian(pointRecord.AsSpan(offset, 2));
            ushort green = BinaryPrimitives.ReadUInt16LittleEndian(pointRecord.AsSpan(offset + 2, 2));
            ushort blue = BinaryPrimitives.ReadUInt16LittleEndian(pointRecord.AsSpan(offset + 4, 2));
            return TryCreateLasColor(red, green, blue, out color);
        }

        /// <summary>
        /// Accepts LASzip's rgb array and reports no color when it is null or shorter than three
        /// entries.
        /// </summary>
        private static bool TryCreateLasColor(ushort[] rgb, out Color color)
        {
            color = default;
            if (rgb is null || rgb.Length < 3)
            {
                return false;
            }

            return TryCreateLasColor(rgb[0], rgb[1], rgb[2], out color);
        }

        /// <summary>
        /// All three channels zero means no color rather than black. Otherwise each channel is
        /// scaled: 65535, 32768, 0 becomes 255, 128, 0.
        /// </summary>
        private static bool TryCreateLasColor(ushort r, ushort g, ushort b, out Color color)
        {
            color = default;
            if (r == 0 && g == 0 && b == 0)
            {
                return false;
            }

            color = Color.FromArgb(ToByte(r), ToByte(g), ToByte(b));
            return true;
        }

        /// <summary>
        /// The user id is compared case-insensitively, and both parts must match.
        /// </summary>
        private static bool IsProjectionRecord(LasVariableLengthRecord record, ushort recordId)
        {
            return record.RecordId == recordId
                && string.Equals(record.UserId, "LASF_Projection", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads a GeoTIFF GeoKey directory. The key count is the fourth 16-bit word, at byte 6,
        /// and each key then takes four words: id, tag location, count, value. Only the
        /// projected-CRS key with tag location 0, meaning the value is stored inline, is accepted.
        /// Values 0 and 32767 are skipped, and a short buffer ends the scan early.
        /// </summary>
        private static int? TryReadProjectedEpsgCode(byte[] geoKeyDirectory)
        {
            if (geoKeyDirectory is null || geoKeyDirectory.Length < 8)
            {
                return null;
            }

            ushort keyCount = BinaryPrimitives.ReadUInt16LittleEndian(geoKeyDirectory.AsSpan(6, 2));
            for (int i = 0; i < keyCount; i++)
            {
                int offset = 8 + i * 8;
                if (offset + 8 > geoKeyDirectory.Length)
                {
                    break;
                }

                ushort keyId = BinaryPrimitives.ReadUInt16LittleEndian(geoKeyDirectory.AsSpan(offset, 2));
                ushort tiffTagLocation = BinaryPrimitives.ReadUInt16LittleEndian(geoKeyDirectory.AsSpan(offset + 2, 2));
                ushort value = BinaryPrimitives.ReadUInt16LittleEndian(geoKeyDirectory.AsSpan(offset + 6, 2));
                if (keyId == ProjectedCrsGeoKey && tiffTagLocation == 0 && value > 0 && value != 32767)
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// The last match is used because in nested WKT the outermost definition's authority closes
        /// the text after the inner ones. For GEOGCS[...AUTHORITY["EPSG","1111"]] followed by
        /// PROJCS's own AUTHORITY["EPSG","2222"], 2222 wins.
        /// </summary>
        private static int? TryReadWktEpsgCode(string wkt)
        {
            if (string.IsNullOrWhiteSpace(wkt))
            {
                return null;
            }

            MatchCollection matches = EpsgAuthorityRegex.Matches(wkt);
            if (matches.Count == 0)
            {
                return null;
            }

            return int.TryParse(matches[matches.Count - 1].Groups["code"].Value, out int code) ? code : null;
        }

        /// <summary>
        /// Returns the quoted name of the top-level CRS keyword, or null when the text doesn't
        /// start with a recognised keyword.
        /// </summary>
        private static string TryReadWktName(string wkt)
        {
            if (string.IsNullOrWhiteSpace(wkt))
            {
                return null;
            }

            Match match = WktNameRegex.Match(wkt.Trim());
            return match.Success ? match.Groups["name"].Value.Trim() : null;
        }

        /// <summary>
        /// Returns the projected part of a WKT string. Text that starts with PROJCS[ or PROJCRS[ is
        /// returned whole. Otherwise the first embedded PROJCS (or PROJCRS) block is cut out by
        /// bracket depth, as inside a compound CRS. An unbalanced block returns everything from its
        /// start.
        /// </summary>
        private static string ExtractProjectedWkt(string wkt)
        {
            if (string.IsNullOrWhiteSpace(wkt))
            {
                return null;
            }

            string value = wkt.Trim([(char)0, ' ', '\r', '\n', '\t']);
            string[] prefixes = { "PROJCS[", "PROJCRS[" };
            foreach (string prefix in prefixes)
            {
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }

                int start = value.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
                if (start >= 0)
                {
                    // Depth rises on '[' and falls on ']'. The block ends at the ']' that brings
                    // depth back to 0. In
                    // "COMPD_CS[\"c\",PROJCS[\"p\",UNIT[\"m\",1]],VERT_CS[...]]" this yields
                    // PROJCS["p",UNIT["m",1]].
                    int depth = 0;
                    for (int i = start; i < value.Length; i++)
                    {
                        if (value[i] == '[')
                        {
                            depth++;
                        }
                        else if (value[i] == ']')
                        {
                            depth--;
                            if (depth == 0)
                            {
                                return value.Substring(start, i - start + 1);
                            }
                        }
                    }
                    return value.Substring(start);
                }
            }

            return null;
        }

        /// <summary>
        /// Parses the PLY header from the raw stream. Only the format line, the vertex element
        /// count and the properties declared under the vertex element are kept. Properties of other
        /// elements are ignored. Reaching end of file before end_header throws.
        /// </summary>
        private static PlyHeader ReadPlyHeader(Stream stream)
        {
            // ReadAsciiLine reads byte by byte, so no header bytes are buffered past end_header
            // and binary vertex data starts exactly at the stream position on return.
            string firstLine = ReadAsciiLine(stream)?.Trim();
            if (!string.Equals(firstLine, "ply", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("File is not a PLY file.");
            }

            var header = new PlyHeader();
            string currentElement = null;
            string line;
            while ((line = ReadAsciiLine(stream)) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("comment", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.Equals(line, "end_header", StringComparison.OrdinalIgnoreCase))
                {
                    return header;
                }

                string[] fields = SplitWhitespaceFields(line);
                if (fields.Length == 0)
                {
                    continue;
                }

                if (string.Equals(fields[0], "format", StringComparison.OrdinalIgnoreCase) && fields.Length >= 2)
                {
                    // Unrecognised format names become Unknown, which ReadPlyIntoPointCloudData
                    // rejects after the header is read.
                    header.Format = fields[1].ToLowerInvariant() switch
                    {
                        "ascii" => PlyFormat.Ascii,
                        "binary_little_endian" => PlyFormat.BinaryLittleEndian,
                        "binary_big_endian" => PlyFormat.BinaryBigEndian,
                        _ => PlyFormat.Unknown,
                    };
                }
                else if (string.Equals(fields[0], "element", StringComparison.OrdinalIgnoreCase) && fields.Length >= 3)
                {
                    // Remembers the current element so that later property lines are kept only
                    // while inside the vertex element.
                    currentElement = fields[1];
                    if (string.Equals(currentElement, "vertex", StringComparison.OrdinalIgnoreCase)
                        && long.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long count))
                    {
                        header.VertexCount = count;
                    }
                }
                else if (string.Equals(fields[0], "property", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(currentElement, "vertex", StringComparison.OrdinalIgnoreCase))
                {
                    header.VertexProperties.Add(ParsePlyProperty(fields));
                }
            }

            throw new InvalidDataException("PLY header is missing end_header.");
        }

        /// <summary>
        /// Handles "property list &lt;countType&gt; &lt;itemType&gt; &lt;name&gt;" and "property
        /// &lt;type&gt; &lt;name&gt;". Any other shape throws.
        /// </summary>
        private static PlyProperty ParsePlyProperty(string[] fields)
        {
            if (fields.Length >= 5 && string.Equals(fields[1], "list", StringComparison.OrdinalIgnoreCase))
            {
                return new PlyProperty
                {
                    IsList = true,
                    ListCountType = ParsePlyScalarType(fields[2]),
                    Type = ParsePlyScalarType(fields[3]),
                    Name = fields[4],
                };
            }

            if (fields.Length >= 3)
            {
                return new PlyProperty
                {
                    Type = ParsePlyScalarType(fields[1]),
                    Name = fields[2],
                };
            }

            throw new InvalidDataException("Invalid PLY property declaration.");
        }

        /// <summary>
        /// Maps both the classic and the sized PLY type names to one enum; any other name throws.
        /// </summary>
        private static PlyScalarType ParsePlyScalarType(string value)
        {
            return value.ToLowerInvariant() switch
            {
                "char" or "int8" => PlyScalarType.Int8,
                "uchar" or "uint8" => PlyScalarType.UInt8,
                "short" or "int16" => PlyScalarType.Int16,
                "ushort" or "uint16" => PlyScalarType.UInt16,
                "int" or "int32" => PlyScalarType.Int32,
                "uint" or "uint32" => PlyScalarType.UInt32,
                "float" or "float32" => PlyScalarType.Float32,
                "double" or "float64" => PlyScalarType.Float64,
                _ => throw new InvalidDataException($"Unsupported PLY property type '{value}'."),
            };
        }

        /// <summary>
        /// Parses one ASCII vertex line against the declared properties. Returns false when fields
        /// run out, a value is not numeric or the layout has no position. Color is set only when
        /// red, green and blue are all present.
        /// </summary>
        private static bool TryReadAsciiPlyVertex(
            string[] fields,
            IReadOnlyList<PlyProperty> properties,
            PlyVertexLayout layout,
            out double x,
            out double y,
            out double z,
            out double classification,
            out Color? color)
        {
            x = y = z = 0;
            classification = 0;
            color = null;
            double? r = null;
            double? g = null;
            double? b = null;
            double? rawClassification = null;
            // The field index moves apart from the property index because a list takes 1 + count
            // fields. For properties x y z followed by a list, the line "1 2 3 2 7 8" reads x, y,
            // z and then skips "2 7 8".
            int index = 0;
            for (int propertyIndex = 0; propertyIndex < properties.Count; propertyIndex++)
            {
                if (index >= fields.Length)
                {
                    return false;
                }

                if (properties[propertyIndex].IsList)
                {
                    if (!int.TryParse(fields[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
                    {
                        return false;
                    }
                    index += 1 + count;
                    continue;
                }

                // Parsing goes through TryParseDouble, which accepts comma decimals as the text
                // reader does.
                if (!TryParseDouble(fields[index], out double value))
                {
                    return false;
                }
                if (propertyIndex == layout.XIndex) x = value;
                else if (propertyIndex == layout.YIndex) y = value;
                else if (propertyIndex == layout.ZIndex) z = value;
                else if (propertyIndex == layout.RedIndex) r = value;
                else if (propertyIndex == layout.GreenIndex) g = value;
                else if (propertyIndex == layout.BlueIndex) b = value;
                else if (propertyIndex == layout.ClassificationIndex) rawClassification = value;
                index++;
            }

            if (!layout.HasPosition)
            {
                return false;
            }

            if (TryCreateColor(r, g, b, out Color parsedColor))
            {
                color = parsedColor;
            }
            classification = NormalizeClassification(rawClassification);
            return true;
        }

        /// <summary>
        /// Decodes one scalar in the requested byte order and widens it to double. Int8
        /// reinterprets the byte as signed, so 0xFF gives -1.
        /// </summary>
        private static double ReadPlyScalar(BinaryReader reader, PlyScalarType type, bool littleEndian)
        {
            return type switch
            {
                PlyScalarType.Int8 => unchecked((sbyte)reader.ReadByte()),
                PlyScalarType.UInt8 => reader.ReadByte(),
                PlyScalarType.Int16 => ReadInt16(reader, littleEndian),
                PlyScalarType.UInt16 => ReadUInt16(reader, littleEndian),
                PlyScalarType.Int32 => ReadInt32(reader, littleEndian),
                PlyScalarType.UInt32 => ReadUInt32(reader, littleEndian),
                PlyScalarType.Float32 => ReadSingle(reader, littleEndian),
                PlyScalarType.Float64 => ReadDouble(reader, littleEndian),
                _ => throw new InvalidDataException("Unsupported PLY scalar type."),
            };
        }

        /// <summary>
        /// Moves the base stream with Seek instead of reading, so the stream must be seekable. A
        /// count of zero or less skips nothing.
        /// </summary>
        private static void SkipPlyScalars(BinaryReader reader, PlyScalarType type, bool littleEndian, int count)
        {
            if (count <= 0)
            {
                return;
            }

            int size = GetPlyScalarByteSize(type);
            reader.BaseStream.Seek((long)size * count, SeekOrigin.Current);
        }

        /// <summary>
        /// Byte widths that must match ReadPlyScalar, or skipped lists would misalign the stream.
        /// </summary>
        private static int GetPlyScalarByteSize(PlyScalarType type)
        {
            return type switch
            {
                PlyScalarType.Int8 or PlyScalarType.UInt8 => 1,
                PlyScalarType.Int16 or PlyScalarType.UInt16 => 2,
                PlyScalarType.Int32 or PlyScalarType.UInt32 or PlyScalarType.Float32 => 4,
                PlyScalarType.Float64 => 8,
                _ => throw new InvalidDataException("Unsupported PLY scalar type."),
            };
        }

        /// <summary>
        /// These helpers read exact byte counts and throw EndOfStreamException on a short read.
        /// BinaryReader's own readers are always little-endian, so they can't serve big-endian PLY.
        /// </summary>
        private static short ReadInt16(BinaryReader reader, bool littleEndian)
        {
            byte[] bytes = reader.ReadBytes(2);
            if (bytes.Length != 2) throw new EndOfStreamException();
            return littleEndian ? BinaryPrimitives.ReadInt16LittleEndian(bytes) : BinaryPrimitives.ReadInt16BigEndian(bytes);
        }

        private static ushort ReadUInt16(BinaryReader reader, bool littleEndian)
        {
            byte[] bytes = reader.ReadBytes(2);
            if (bytes.Length != 2) throw new EndOfStreamException();
            return littleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(bytes) : BinaryPrimitives.ReadUInt16BigEndian(bytes);
        }

        private static int ReadInt32(BinaryReader reader, bool littleEndian)
        {
            byte[] bytes = reader.ReadBytes(4);
            if (bytes.Length != 4) throw new EndOfStreamException();
            return littleEndian ? BinaryPrimitives.ReadInt32LittleEndian(bytes) : BinaryPrimitives.ReadInt32BigEndian(bytes);
        }

        private static uint ReadUInt32(BinaryReader reader, bool littleEndian)
        {
            byte[] bytes = reader.ReadBytes(4);
            if (bytes.Length != 4) throw new EndOfStreamException();
            return littleEndian ? BinaryPrimitives.ReadUInt32LittleEndian(bytes) : BinaryPrimitives.ReadUInt32BigEndian(bytes);
        }

        /// <summary>
        /// Reinterprets the 32-bit pattern as IEEE float, which keeps byte-order handling in
        /// ReadUInt32.
        /// </summary>
        private static float ReadSingle(BinaryReader reader, bool littleEndian)
        {
            return BitConverter.Int32BitsToSingle(unchecked((int)ReadUInt32(reader, littleEndian)));
        }

        private static double ReadDouble(BinaryReader reader, bool littleEndian)
        {
            byte[] bytes = reader.ReadBytes(8);
            if (bytes.Length != 8) throw new EndOfStreamException();
            long bits = littleEndian ? BinaryPrimitives.ReadInt64LittleEndian(bytes) : BinaryPrimitives.ReadInt64BigEndian(bytes);
            return BitConverter.Int64BitsToDouble(bits);
        }

        /// <summary>
        /// Reads one line one byte at a time so nothing past the newline is consumed. A '\r' is
        /// dropped anywhere in the line, so "ply\r\n" gives "ply". Returns null only at end of
        /// stream with no pending bytes.
        /// </summary>
        private static string ReadAsciiLine(Stream stream)
        {
            var bytes = new List<byte>();
            while (true)
            {
                int value = stream.ReadByte();
                if (value < 0)
                {
                    return bytes.Count == 0 ? null : Encoding.ASCII.GetString(bytes.ToArray());
                }
                if (value == '\n')
                {
                    return Encoding.ASCII.GetString(bytes.ToArray());
                }
                if (value != '\r')
                {
                    bytes.Add((byte)value);
                }
            }
        }

        /// <summary>
        /// Treats a row as a header when it names x, y and z columns, using the synonyms listed,
        /// such as easting or northing. Color and class columns are then optional. A row lacking
        /// those names but holding any non-numeric token still returns true with a null layout.
        /// Such a row is dropped, and the first data row later defines the columns by count.
        /// </summary>
        private static bool TryCreateHeaderLayout(string[] fields, out TextPointLayout layout)
        {
            layout = null;
            int x = FindHeaderIndex(fields, "x", "east", "easting", "lon", "longitude");
            int y = FindHeaderIndex(fields, "y", "north", "northing", "lat", "latitude");
            int z = FindHeaderIndex(fields, "z", "height", "elevation", "altitude", "alt", "rl");
            if (x < 0 || y < 0 || z < 0)
            {
                return fields.Any(field => !TryParseDouble(field, out _));
            }

            layout = new TextPointLayout
            {
                XIndex = x,
                YIndex = y,
                ZIndex = z,
                RedIndex = FindHeaderIndex(fields, "r", "red", "colorred", "colourred"),
                GreenIndex = FindHeaderIndex(fields, "g", "green", "colorgreen", "colourgreen"),
                BlueIndex = FindHeaderIndex(fields, "b", "blue", "colorblue", "colourblue"),
                ClassificationIndex = FindHeaderIndex(fields, "classification", "class", "classid", "classificationcode", "asprsclassification", "label", "category")
            };
            return true;
        }

        /// <summary>
        /// Returns the first column whose normalised name matches any synonym, or -1 when none
        /// does.
        /// </summary>
        private static int FindHeaderIndex(string[] fields, params string[] names)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                string normalized = NormalizeHeader(fields[i]);
                if (names.Any(name => string.Equals(normalized, name, StringComparison.OrdinalIgnoreCase)))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Strips surrounding quotes, then keeps only letters and digits, lower-cased.
        /// "\"Colour_Red\"" becomes "colourred" and "X (m)" becomes "xm", which no longer matches
        /// "x".
        /// </summary>
        private static string NormalizeHeader(string value)
        {
            var builder = new StringBuilder(value.Length);
            string normalized = value.Trim('"', '\'');
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                if (char.IsLetterOrDigit(c))
                {
                    builder.Append(char.ToLowerInvariant(c));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Needs finite x, y and z or returns false. Color needs all three channels to parse. A
        /// missing or unparsable class keeps 0.
        /// </summary>
        private static bool TryReadTextPoint(string[] fields, TextPointLayout layout, out double x, out double y, out double z, out double classification, out Color? color)
        {
            x = y = z = 0;
            classification = 0;
            color = null;
            if (!TryGetDouble(fields, layout.XIndex, out x)
                || !TryGetDouble(fields, layout.YIndex, out y)
                || !TryGetDouble(fields, layout.ZIndex, out z)
                || !IsFinitePoint(x, y, z))
            {
                return false;
            }

            if (TryGetDouble(fields, layout.RedIndex, out double r)
                && TryGetDouble(fields, layout.GreenIndex, out double g)
                && TryGetDouble(fields, layout.BlueIndex, out double b)
                && TryCreateColor(r, g, b, out Color parsedColor))
            {
                color = parsedColor;
            }
            if (TryGetDouble(fields, layout.ClassificationIndex, out double rawClassification))
            {
                classification = NormalizeClassification(rawClassification);
            }
            return true;
        }

        /// <summary>
        /// Out-of-range or negative indexes simply fail, so unused layout slots set to -1 need no
        /// special case.
        /// </summary>
        private static bool TryGetDouble(string[] fields, int index, out double value)
        {
            value = 0;
            return index >= 0 && index < fields.Length && TryParseDouble(fields[index], out value);
        }

        /// <summary>
        /// Tries invariant culture, then the current culture, then swaps commas for dots if the
        /// value has no dot. "1,5" becomes 1.5 on the last step unless the current culture already
        /// parsed it. NumberStyles.Float has no thousands separator, so "1,234.5" fails every step.
        /// </summary>
        private static bool TryParseDouble(string value, out double result)
        {
            value = value.Trim();
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
                || double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result))
            {
                return true;
            }

            return value.IndexOf(',') >= 0
                && value.IndexOf('.') < 0
                && double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Chooses delimiters per line. In .csv files a semicolon on the line makes ';' and tab the
        /// separators, leaving commas as decimal marks; otherwise commas also split. Other
        /// extensions use ';' when present, then whitespace, then commas only when there are at
        /// least two. For example, "1.0,2.0,3.0" splits on commas, while "1.0, 2.0, 3.0" splits on
        /// whitespace with the commas trimmed.
        /// </summary>
        private static string[] SplitTextFields(string line, string extension)
        {
            if (string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase))
            {
                return line.Split(line.IndexOf(';') >= 0 ? new[] { ';', '\t' } : new[] { ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(field => field.Trim())
                    .Where(field => field.Length > 0)
                    .ToArray();
            }

            if (line.IndexOf(';') >= 0)
            {
                return line.Split(new[] { ';', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(field => field.Trim())
                    .Where(field => field.Length > 0)
                    .ToArray();
            }

            if (line.Any(char.IsWhiteSpace))
            {
                return SplitWhitespaceFields(line);
            }

            if (line.IndexOf(',') >= 0 && line.Count(c => c == ',') >= 2)
            {
                return line.Split(new[] { ',', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(field => field.Trim())
                    .Where(field => field.Length > 0)
                    .ToArray();
            }

            return SplitWhitespaceFields(line);
        }

        /// <summary>
        /// A null separator array splits on any whitespace. Trailing or leading commas are trimmed
        /// from each token, so "1, 2, 3" gives 1, 2, 3.
        /// </summary>
        private static string[] SplitWhitespaceFields(string line)
        {
            return line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(field => field.Trim().Trim(','))
                .Where(field => field.Length > 0)
                .ToArray();
        }

        private static bool IsCommentLine(string line)
        {
            string value = line.TrimStart();
            return value.StartsWith("#", StringComparison.Ordinal)
                || value.StartsWith("//", StringComparison.Ordinal);
        }

        /// <summary>
        /// All three channels must be present. Each is mapped to a byte by ToByte(double), so
        /// fractions, 0-255 values and 16-bit values can be mixed.
        /// </summary>
        private static bool TryCreateColor(double? red, double? green, double? blue, out Color color)
        {
            color = default;
            if (!red.HasValue || !green.HasValue || !blue.HasValue)
            {
                return false;
            }

            color = Color.FromArgb(
                ToByte(red.Value),
                ToByte(green.Value),
                ToByte(blue.Value));
            return true;
        }

        /// <summary>
        /// Rounds and clamps to 0-255; missing, NaN or infinite values give 0. For example, 2.6
        /// gives 3, -4 gives 0 and 300 gives 255.
        /// </summary>
        private static byte NormalizeClassification(double? value)
        {
            if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
            {
                return 0;
            }
            return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(value.Value)));
        }

        /// <summary>
        /// Guesses the channel scale from the value. 0 to 1 is taken as a fraction (1 gives 255,
        /// 0.5 gives 128). Up to 255 is taken as a byte. Larger values are divided by 257 as 16-bit
        /// (65535 gives 255). Negative values fall into the byte branch and clamp to 0.
        /// </summary>
        private static int ToByte(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0;
            }
            if (value >= 0 && value <= 1)
            {
                return Math.Max(0, Math.Min(255, (int)Math.Round(value * 255)));
            }
            if (value <= 255)
            {
                return Math.Max(0, Math.Min(255, (int)Math.Round(value)));
            }
            return Math.Max(0, Math.Min(255, (int)Math.Round(value / 257)));
        }

        /// <summary>
        /// 16-bit LAS channels are divided by 257 unless already 255 or below, so 65535 gives 255
        /// and 300 gives 1. Very small 16-bit values keep their raw size instead of being scaled.
        /// </summary>
        private static int ToByte(ushort value)
        {
            return value <= 255 ? value : Math.Min(255, (int)Math.Round(value / 257.0));
        }

        /// <summary>
        /// Packs red into the low byte, green into the next and blue into the third, leaving the
        /// top byte 0. Pure red is therefore 0x0000FF.
        /// </summary>
        private static int ToColorRef(Color color)
        {
            return color.R | color.G << 8 | color.B << 16;
        }

        /// <summary>
        /// Rebuilds a preview from a written asset file by reading every page. The stride makes the
        /// total land close to proxyLimit. Each page supplies float offsets from its origin and one
        /// packed word per point with color and class. Returns Empty when the path is blank, the
        /// limit is not positive, the file is missing or the asset holds no points.
        /// </summary>
        internal static PointCloudData CreateProxyDataFromAsset(string assetPath, int proxyLimit, long[] classificationCounts = null)
        {
            if (string.IsNullOrWhiteSpace(assetPath) || proxyLimit <= 0 || !File.Exists(assetPath))
            {
                return PointCloudData.Empty;
            }

            using var asset = syrarix.Core.Geometry.CorePointCloudAsset.Open(assetPath);
            syrarix.Core.Geometry.CorePointCloudAssetInfo info = asset.GetInfo();
            if (info.PointCount == 0 || info.PageCount == 0)
            {
                return PointCloudData.Empty;
            }

            // A stride of 1 is used when everything fits. Otherwise it is the ceiling of points
            // over limit, so 1,000,000 points with a limit of 262,144 give a stride of 4.
            uint stridePoints = info.PointCount <= (ulong)proxyLimit
                ? 1U
                : (uint)Math.Clamp(Math.Ceiling(info.PointCount / (double)Math.Max(1, proxyLimit)), 1d, uint.MaxValue);
            // The capacity allows the limit plus one point per page, capped by the true point
            // count and int.MaxValue.
            int capacity = (int)Math.Min(Math.Min(info.PointCount, (ulong)proxyLimit + info.PageCount), int.MaxValue);
            var points = new List<Point3d>(capacity);
            var colorRefs = new List<int>(capacity);
            var values = new List<double>(capacity);
            for (ulong p = 0; p < info.PageCount; p++)
            {
                syrarix.Core.Geometry.CorePointCloudPageData page = asset.ReadPageRenderF32RgbClass(p, stridePoints);
                float[] positions = page.Positions;
                uint[] visualData = page.VisualAttributes;
                // Pages without positions or attribute data contribute nothing.
                if (positions is null || visualData is null || visualData.Length == 0)
                {
                    continue;
                }

                syrarix.Core.Geometry.Vector3d origin = page.Origin;
                // Reads only as many points as both arrays can supply: three floats and one word
                // each.
                int pointCount = Math.Min(visualData.Length, positions.Length / 3);
                for (int i = 0; i < pointCount; i++)
                {
                    int offset = i * 3;
                    points.Add(new Point3d(
                        origin.X + positions[offset],
                        origin.Y + positions[offset + 1],
                        origin.Z + positions[offset + 2]));

                    uint visual = visualData[i];
                    // The low 24 bits hold the color in the same layout ToColorRef writes. The top
                    // 8 bits hold the class, so 0x06FF0000 gives class 6 with blue 255.
                    colorRefs.Add((int)(visual & 0x00FFFFFFU));
                    values.Add((byte)((visual >> 24) & 0xFF));
                }
            }

            // Classification counts are not derived from the pages. They come from the caller,
            // cloned so the result doesn't share its array.
            return points.Count == 0
                ? PointCloudData.Empty
                : new PointCloudData(
                    points.ToArray(),
                    colorRefs.ToArray(),
                    values.ToArray(),
                    classificationCounts is not null ? (long[])classificationCounts.Clone() : Array.Empty<long>(),
                    info.Bounds.MinZ,
                    info.Bounds.MaxZ);
        }

        private static bool IsFinitePoint(double x, double y, double z)
        {
            return !double.IsNaN(x) && !double.IsInfinity(x)
                && !double.IsNaN(y) && !double.IsInfinity(y)
                && !double.IsNaN(z) && !double.IsInfinity(z);
        }

        private static bool IsInsideSourceClip(
            double x,
            double y,
            ConversionContext conversion,
            syrarix.Core.GIS.Providers.ProjectedBounds? sourceClipBounds,
            syrarix.Core.GIS.Providers.BoundingBoxGeo? geographicClipBounds)
        {
            if (sourceClipBounds.HasValue && !sourceClipBounds.Value.Contains(x, y))
            {
                return false;
            }
            if (!geographicClipBounds.HasValue)
            {
                return true;
            }
            return conversion.TryGetWorldCoordinate(x, y, out double lon, out double lat)
                ? geographicClipBounds.Value.Contains(lat, lon)
                : true;
        }

        private static string ReadFixedString(BinaryReader reader, int length)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(length)).Trim('\0', ' ');
        }

        private static string ReadNullTerminatedText(byte[] data)
        {
            return data is null ? null : Encoding.UTF8.GetString(data).Trim('\0', ' ', '\r', '\n', '\t');
        }

        private static void ReadExactly(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read == 0)
                {
                    throw new EndOfStreamException("Unexpected end of LAS point data.");
                }
                offset += read;
            }
        }

        /// <summary>
        /// Point count as read from a LAS/LAZ header. Empty reports 0.
        /// </summary>
        internal readonly struct PointCloudFileMetadata
        {
            public static PointCloudFileMetadata Empty { get; } = new(0);

            public PointCloudFileMetadata(ulong pointCount)
            {
                PointCount = pointCount;
            }

            public ulong PointCount { get; }
        }

        /// <summary>
        /// Immutable set of parallel arrays: each index in Points has a matching color ref (or -1
        /// for none) and point value. Null arrays become empty arrays. MinZ and MaxZ start at +∞
        /// and −∞ when empty, so Min and Max merge naturally.
        /// </summary>
        internal sealed class PointCloudData
        {
            public static PointCloudData Empty { get; } = new(
                Array.Empty<Point3d>(),
                Array.Empty<int>(),
                Array.Empty<double>(),
                Array.Empty<long>(),
                double.PositiveInfinity,
                double.NegativeInfinity);

            public PointCloudData(Point3d[] points, int[] colorRefs, double[] pointValues, long[] classificationCounts, double minZ, double maxZ)
            {
                Points = points ?? Array.Empty<Point3d>();
                ColorRefs = colorRefs ?? Array.Empty<int>();
                PointValues = pointValues ?? Array.Empty<double>();
                ClassificationCounts = classificationCounts ?? Array.Empty<long>();
                MinZ = minZ;
                MaxZ = maxZ;
            }

            public Point3d[] Points { get; }

            public int[] ColorRefs { get; }

            public double[] PointValues { get; }

            public long[] ClassificationCounts { get; }

            public double MinZ { get; }

            public double MaxZ { get; }

            public int Count
            {
                get { return Points.Length; }
            }

            /// <summary>
            /// Concatenates clouds in list order, skipping null or empty items. Classification
            /// counts are summed per code, keeping at most 256 codes. Z range is the union of the
            /// items' ranges. The total must fit an int or the merge throws before allocating.
            /// </summary>
            public static PointCloudData Merge(IReadOnlyList<PointCloudData> items)
            {
                if (items is null || items.Count == 0)
                {
                    return Empty;
                }

                long total = items.Sum(item => (long)(item?.Count ?? 0));
                if (total <= 0)
                {
                    return Empty;
                }
                if (total > int.MaxValue)
                {
                    throw new NotSupportedException($"Point cloud has {total:n0} points; this importer supports up to {int.MaxValue:n0} points per merged cloud.");
                }
                int count = (int)total;

                var points = new Point3d[count];
                var colorRefs = new int[count];
                var values = new double[count];
                var classificationCounts = new long[256];

                int offset = 0;
                double minZ = double.PositiveInfinity;
                double maxZ = double.NegativeInfinity;
                foreach (PointCloudData item in items)
                {
                    if (item is null || item.Count == 0)
                    {
                        continue;
                    }

                    Array.Copy(item.Points, 0, points, offset, item.Count);
                    Array.Copy(item.ColorRefs, 0, colorRefs, offset, item.Count);
                    Array.Copy(item.PointValues, 0, values, offset, item.Count);
                    for (int code = 0; code < Math.Min(item.ClassificationCounts.Length, classificationCounts.Length); code++)
                    {
                        classificationCounts[code] += item.ClassificationCounts[code];
                    }
                    offset += item.Count;
                    minZ = Math.Min(minZ, item.MinZ);
                    maxZ = Math.Max(maxZ, item.MaxZ);
                }

                return new PointCloudData(points, colorRefs, values, classificationCounts, minZ, maxZ);
            }

            /// <summary>
            /// Converts the full set to a Rhino PointCloud with missing colors turned to black, and
            /// adds the point-value metadata. Returns null when there are no points.
            /// </summary>
            public PointCloud ToRhinoPointCloud()
            {
                if (Count == 0)
                {
                    return null;
                }

                int[] finalColorRefs = CreateFinalColorRefs();
                PointCloud pointCloud = ExtensionMethods.CreatePointCloudFromArrays(Points, finalColorRefs, PointValues);
                if (pointCloud is not null)
                {
                    WritePointValueMetadata(pointCloud);
                }

                return pointCloud;
            }

            /// <summary>
            /// Produces an evenly strided preview when Count exceeds maxPointCount; a limit of zero
            /// or less means no limit. For example, 1,000,000 points with a limit of 262,144 give
            /// stride 4 and 250,000 points.
            /// </summary>
            public PointCloud ToRhinoPointCloud(int maxPointCount)
            {
                if (Count == 0)
                {
                    return null;
                }

                if (maxPointCount <= 0 || Count <= maxPointCount)
                {
                    return ToRhinoPointCloud();
                }

                int stride = Math.Max(1, (int)Math.Ceiling(Count / (double)maxPointCount));
                int proxyCount = (Count + stride - 1) / stride;
                var proxyPoints = new Point3d[proxyCount];
                var proxyColorRefs = new int[proxyCount];
                var proxyValues = new double[proxyCount];
                int[] finalColorRefs = CreateFinalColorRefs();
                for (int i = 0; i < proxyCount; i++)
                {
                    // The min guard keeps the last sample in range; with stride = ceil(Count /
                    // limit) it never actually triggers.
                    int sourceIndex = Math.Min(i * stride, Count - 1);
                    proxyPoints[i] = Points[sourceIndex];
                    proxyColorRefs[i] = finalColorRefs[sourceIndex];
                    proxyValues[i] = PointValues[sourceIndex];
                }

                PointCloud pointCloud = ExtensionMethods.CreatePointCloudFromArrays(proxyPoints, proxyColorRefs, proxyValues);
                if (pointCloud is not null)
                {
                    WritePointValueMetadata(pointCloud);
                }

                return pointCloud;
            }

            /// <summary>
            /// Flattens to x,y,z triples: point i occupies indexes 3i to 3i+2.
            /// </summary>
            public double[] ToXyzArray()
            {
                var xyz = new double[Count * 3];
                for (int i = 0; i < Count; i++)
                {
                    int offset = i * 3;
                    Point3d point = Points[i];
                    xyz[offset] = point.X;
                    xyz[offset + 1] = point.Y;
                    xyz[offset + 2] = point.Z;
                }

                return xyz;
            }

            /// <summary>
            /// Replaces the -1 no-color marker with black's packed value, which is 0.
            /// </summary>
            private int[] CreateFinalColorRefs()
            {
                var colorRefs = new int[Count];
                int fallback = ToColorRef(Color.Black);
                for (int i = 0; i < Count; i++)
                {
                    colorRefs[i] = ColorRefs[i] != MissingColorRef ? ColorRefs[i] : fallback;
                }

                return colorRefs;
            }

            /// <summary>
            /// Records what point values mean and the class lookup text. Counts are added only when
            /// at least one code is positive, written as "code:count" pairs joined by ';', so
            /// counts[2]=10 and counts[6]=3 give "2:10;6:3".
            /// </summary>
            private void WritePointValueMetadata(PointCloud pointCloud)
            {
                pointCloud.UserDictionary.Set("syrarix.pointCloud.pointValue", PointCloudImporter.PointValueMetadata);
                pointCloud.UserDictionary.Set("syrarix.pointCloud.classificationLookup", PointCloudImporter.ClassificationLookup);
                if (ClassificationCounts is not null && ClassificationCounts.Any(count => count > 0))
                {
                    string serialized = string.Join(";", ClassificationCounts
                        .Select((count, code) => count <= 0 ? null : FormattableString.Invariant($"{code}:{count}"))
                        .Where(entry => entry is not null));
                    pointCloud.UserDictionary.Set(PointCloudImporter.ClassificationCountsMetadataKey, serialized);
                }
            }
        }

        /// <summary>
        /// Single-threaded in-memory sink. Plain lists with no locking grow with every point, and
        /// per-code counts and the Z range are updated as points arrive.
        /// </summary>
        internal sealed class PointCloudDataBuilder : IPointCloudSink
        {
            private readonly List<Point3d> _points = new List<Point3d>();
            private readonly List<int> _colorRefs = new List<int>();
            private readonly List<double> _pointValues = new List<double>();
            private readonly long[] _classificationCounts = new long[256];
            private double _minZ = double.PositiveInfinity;
            private double _maxZ = double.NegativeInfinity;

            public void Add(Point3d point, double pointValue, Color? color)
            {
                _points.Add(point);
                _colorRefs.Add(color.HasValue ? PointCloudImporter.ToColorRef(color.Value) : MissingColorRef);
                _pointValues.Add(pointValue);
                // Only whole-number values from 0 to 255, within 1e-6, are counted as classes. 2.0
                // counts toward code 2, while 2.5 or 300 are stored but not counted.
                int code = (int)Math.Round(pointValue);
                if (code >= 0 && code < _classificationCounts.Length && Math.Abs(pointValue - code) <= 1e-6)
                {
                    _classificationCounts[code]++;
                }
                _minZ = Math.Min(_minZ, point.Z);
                _maxZ = Math.Max(_maxZ, point.Z);
            }

            /// <summary>
            /// Returns Empty when no point was added. The counts array is cloned so more Adds
            /// afterwards don't change the returned data.
            /// </summary>
            public PointCloudData ToPointCloudData()
            {
                if (_points.Count == 0)
                {
                    return PointCloudData.Empty;
                }

                return new PointCloudData(
                    _points.ToArray(),
                    _colorRefs.ToArray(),
                    _pointValues.ToArray(),
                    (long[])_classificationCounts.Clone(),
                    _minZ,
                    _maxZ);
            }
        }

        /// <summary>
        /// Thread-safe sink that writes points to a paged asset on disk. Each thread fills its own
        /// fixed-size chunk, and a full chunk is handed to the writer under a lock. Statistics are
        /// merged under a separate lock, and the first proxyLimit points are kept as a fallback
        /// preview. Call FinishAndCreateProxyData once all producers are done; Dispose releases the
        /// chunks and writer.
        /// </summary>
        internal sealed class StreamingPointCloudDataBuilder : IPointCloudSink, IDisposable
        {
            private const int ChunkPointCount = 64 * 1024;

            private readonly string _assetPath;
            private readonly syrarix.Core.Geometry.CorePointCloudAssetWriter _writer;
            private readonly object _writerLock = new();
            private readonly object _statsLock = new();
            private readonly object _proxyLock = new();
            private readonly List<Point3d> _proxyPoints = new();
            private readonly List<int> _proxyColorRefs = new();
            private readonly List<double> _proxyValues = new();
            private readonly long[] _classificationCounts = new long[256];
            /// <summary>
            /// trackAllValues lets FlushAll reach every thread's pending chunk, not just the
            /// calling thread's.
            /// </summary>
            private readonly ThreadLocal<Chunk> _chunks;
            private readonly int _proxyLimit;
            /// <summary>
            /// Read without the lock through Volatile.Read as a fast reject once the proxy is full.
            /// The authoritative check is repeated under _proxyLock.
            /// </summary>
            private int _proxyCount;
            private long _acceptedCount;
            private double _minZ = double.PositiveInfinity;
            private double _maxZ = double.NegativeInfinity;
            private bool _finished;
            private bool _disposed;

            public StreamingPointCloudDataBuilder(string assetPath, uint targetPointsPerPage, int proxyLimit, bool sortSpatially = true)
            {
                _assetPath = assetPath;
                _writer = new syrarix.Core.Geometry.CorePointCloudAssetWriter(assetPath, targetPointsPerPage, sortSpatially);
                _proxyLimit = Math.Max(0, proxyLimit);
                _chunks = new ThreadLocal<Chunk>(() => new Chunk(ChunkPointCount), trackAllValues: true);
            }

            /// <summary>
            /// Flushes all pending chunks first, so the count includes points still buffered in any
            /// thread's chunk.
            /// </summary>
            public long AcceptedCount
            {
                get
                {
                    FlushAll();
                    lock (_statsLock)
                    {
                        return _acceptedCount;
                    }
                }
            }

            /// <summary>
            /// Throws once finished or disposed. The proxy keeps the first points to arrive across
            /// all threads, not an even sample. A chunk is flushed as soon as it reaches
            /// ChunkPointCount, so Chunk.Add never exceeds its fixed arrays.
            /// </summary>
            public void Add(Point3d point, double pointValue, Color? color)
            {
                if (_disposed || _finished)
                {
                    throw new ObjectDisposedException(nameof(StreamingPointCloudDataBuilder));
                }

                int colorRef = color.HasValue ? PointCloudImporter.ToColorRef(color.Value) : MissingColorRef;
                Chunk chunk = _chunks.Value;
                chunk.Add(point, colorRef, pointValue);
                TryAddProxyPoint(point, colorRef, pointValue);
                if (chunk.Count >= ChunkPointCount)
                {
                    Flush(chunk);
                }
            }

            /// <summary>
            /// Flushes every chunk, finalises the asset and returns a preview. A second call
            /// returns the in-memory proxy again. With zero accepted points it returns Empty
            /// without finishing the writer. Otherwise it prefers a preview rebuilt from the
            /// written asset and falls back to the in-memory proxy when that read throws or yields
            /// nothing.
            /// </summary>
            public PointCloudData FinishAndCreateProxyData()
            {
                if (_finished)
                {
                    return CreateProxyData();
                }

                FlushAll();
                lock (_statsLock)
                {
                    if (_acceptedCount == 0)
                    {
                        _finished = true;
                        return PointCloudData.Empty;
                    }
                }

                // Finish and Dispose run under the writer lock so no flush can interleave with
                // finalisation.
                lock (_writerLock)
                {
                    _writer.Finish();
                    _writer.Dispose();
                }
                _finished = true;

                try
                {
                    PointCloudData memoryMapped = PointCloudImporter.CreateProxyDataFromAsset(_assetPath, _proxyLimit,
                        (long[])_classificationCounts.Clone());
                    if (memoryMapped.Count > 0)
                    {
                        return memoryMapped;
                    }
                }
                catch
                {
                    // Fall back to the bounded proxy captured during import.
                }

                return CreateProxyData();
            }

            /// <summary>
            /// Repeated calls do nothing. The writer is disposed here as well as in
            /// FinishAndCreateProxyData.
            /// </summary>
            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }
                _chunks.Dispose();
                _writer.Dispose();
                _disposed = true;
            }

            /// <summary>
            /// Double-checked: a quick unlocked read skips the lock once the proxy is full, and the
            /// locked recheck stops two threads from both adding the last slot.
            /// </summary>
            private void TryAddProxyPoint(Point3d point, int colorRef, double pointValue)
            {
                if (_proxyLimit <= 0 || Volatile.Read(ref _proxyCount) >= _proxyLimit)
                {
                    return;
                }

                lock (_proxyLock)
                {
                    if (_proxyCount >= _proxyLimit)
                    {
                        return;
                    }
                    _proxyPoints.Add(point);
                    _proxyColorRefs.Add(colorRef);
                    _proxyValues.Add(pointValue);
                    _proxyCount++;
                }
            }

            private void FlushAll()
            {
                foreach (Chunk chunk in _chunks.Values)
                {
                    Flush(chunk);
                }
            }

            /// <summary>
            /// Sends the chunk's points to the writer, merges its count, Z range and class counts
            /// into the shared totals, then resets it for reuse. Writer and stats use separate
            /// locks, so flushes from different threads only serialise on the part they touch.
            /// </summary>
            private void Flush(Chunk chunk)
            {
                if (chunk is null || chunk.Count == 0)
                {
                    return;
                }

                lock (_writerLock)
                {
                    _writer.AddXyzRgbClass(chunk.Positions, chunk.ColorRefs, chunk.ClassValues, chunk.Count);
                }

                lock (_statsLock)
                {
                    _acceptedCount += chunk.Count;
                    _minZ = Math.Min(_minZ, chunk.MinZ);
                    _maxZ = Math.Max(_maxZ, chunk.MaxZ);
                    for (int i = 0; i < _classificationCounts.Length; i++)
                    {
                        _classificationCounts[i] += chunk.ClassificationCounts[i];
                    }
                }

                chunk.Reset();
            }

            /// <summary>
            /// Takes the proxy lock, then the stats lock, and builds a snapshot with cloned class
            /// counts. Its Z range covers all accepted points, not only the proxy points.
            /// </summary>
            private PointCloudData CreateProxyData()
            {
                lock (_proxyLock)
                lock (_statsLock)
                {
                    if (_proxyPoints.Count == 0)
                    {
                        return PointCloudData.Empty;
                    }
                    return new PointCloudData(
                        _proxyPoints.ToArray(),
                        _proxyColorRefs.ToArray(),
                        _proxyValues.ToArray(),
                        (long[])_classificationCounts.Clone(),
                        _minZ,
                        _maxZ);
                }
            }

            /// <summary>
            /// Fixed-capacity per-thread buffer. Positions are stored as flat x,y,z triples, with
            /// parallel color refs and values, plus running class counts and Z range for the points
            /// it currently holds.
            /// </summary>
            private sealed class Chunk
            {
                public Chunk(int capacity)
                {
                    Positions = new double[capacity * 3];
                    ColorRefs = new int[capacity];
                    ClassValues = new double[capacity];
                    ClassificationCounts = new long[256];
                }

                public readonly double[] Positions;
                public readonly int[] ColorRefs;
                public readonly double[] ClassValues;
                public readonly long[] ClassificationCounts;
                public int Count { get; private set; }
                public double MinZ { get; private set; } = double.PositiveInfinity;
                public double MaxZ { get; private set; } = double.NegativeInfinity;

                /// <summary>
                /// Uses the same whole-number class rule as PointCloudDataBuilder.Add, so both
                /// sinks count classes alike.
                /// </summary>
                public void Add(Point3d point, int colorRef, double pointValue)
                {
                    int offset = Count * 3;
                    Positions[offset] = point.X;
                    Positions[offset + 1] = point.Y;
                    Positions[offset + 2] = point.Z;
                    ColorRefs[Count] = colorRef;
                    ClassValues[Count] = pointValue;

                    int code = (int)Math.Round(pointValue);
                    if (code >= 0 && code < ClassificationCounts.Length && Math.Abs(pointValue - code) <= 1e-6)
                    {
                        ClassificationCounts[code]++;
                    }
                    MinZ = Math.Min(MinZ, point.Z);
                    MaxZ = Math.Max(MaxZ, point.Z);
                    Count++;
                }

                /// <summary>
                /// Arrays are not cleared because Count bounds every later read; class counts are
                /// cleared because they are summed whole.
                /// </summary>
                public void Reset()
                {
                    Count = 0;
                    MinZ = double.PositiveInfinity;
                    MaxZ = double.NegativeInfinity;
                    Array.Clear(ClassificationCounts, 0, ClassificationCounts.Length);
                }
            }
        }

        /// <summary>
        /// Public wrapper around the voxel filter. A spacing that is not finite or not above 1e-9
        /// creates no inner filter, and every point is then accepted.
        /// </summary>
        internal sealed class PointCloudVoxelFilter
        {
            private readonly PointVoxelFilter _filter;

            public PointCloudVoxelFilter(double spacing)
            {
                _filter = PointVoxelFilter.Create(spacing);
            }

            public bool TryAccept(Point3d point)
            {
                return _filter is null || _filter.TryAccept(point);
            }
        }

        /// <summary>
        /// Keeps the first point that lands in each cubic cell of side _cellSize and rejects later
        /// ones. Cells are tracked in a ConcurrentDictionary, so concurrent readers share one
        /// filter safely.
        /// </summary>
        private sealed class PointVoxelFilter
        {
            private readonly double _cellSize;
            private readonly ConcurrentDictionary<GridKey, byte> _occupiedCells = new();

            private PointVoxelFilter(double spacing)
            {
                _cellSize = spacing;
            }

            public static PointVoxelFilter Create(double spacing)
            {
                return double.IsFinite(spacing) && spacing > 1e-9 ? new PointVoxelFilter(spacing) : null;
            }

            /// <summary>
            /// TryAdd is atomic: exactly one caller wins an empty cell, and all later points in
            /// that cell get false.
            /// </summary>
            public bool TryAccept(Point3d point)
            {
                return _occupiedCells.TryAdd(GridKey.FromPoint(point, _cellSize), 0);
            }
        }

        private readonly struct GridKey : IEquatable<GridKey>
        {
            public GridKey(long x, long y, long z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            public long X { get; }
            public long Y { get; }
            public long Z { get; }

            /// <summary>
            /// Floors each axis divided by the cell size. With size 0.5, point (1.2, -0.1, 3.0)
            /// falls in cell (2, -1, 6); flooring keeps -0.1 out of cell 0.
            /// </summary>
            public static GridKey FromPoint(Point3d point, double cellSize)
            {
                return new GridKey(
                    (long)Math.Floor(point.X / cellSize),
                    (long)Math.Floor(point.Y / cellSize),
                    (long)Math.Floor(point.Z / cellSize));
            }

            public bool Equals(GridKey other) => X == other.X && Y == other.Y && Z == other.Z;
            public override bool Equals(object obj) => obj is GridKey other && Equals(other);
            public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        }

        /// <summary>
        /// Header fields read by ReadLasHeader plus the records it collects. PointFormatRaw keeps
        /// the compression bit; consumers mask it with 0x3F.
        /// </summary>
        private sealed class LasHeader
        {
            public List<LasVariableLengthRecord> VariableLengthRecords { get; } = new List<LasVariableLengthRecord>();
            public ushort HeaderSize { get; init; }
            public uint PointDataOffset { get; init; }
            public uint VariableLengthRecordCount { get; init; }
            public byte PointFormatRaw { get; init; }
            public ushort PointRecordLength { get; init; }
            public ulong PointCount { get; init; }
            public double XScale { get; init; }
            public double YScale { get; init; }
            public double ZScale { get; init; }
            public double XOffset { get; init; }
            public double YOffset { get; init; }
            public double ZOffset { get; init; }
            public double ZMin { get; init; }
            public double ZMax { get; init; }
        }

        private sealed class LasVariableLengthRecord
        {
            public string UserId { get; init; }
            public ushort RecordId { get; init; }
            public string Description { get; init; }
            public byte[] Data { get; init; }
        }

        /// <summary>
        /// A result from CreateCoordinateReferenceSystem always has an EPSG code or WKT text, or
        /// both.
        /// </summary>
        private sealed class PointCloudCoordinateReferenceSystem
        {
            public int? EpsgCode { get; init; }
            public string Name { get; init; }
            public string Wkt { get; init; }
        }

        /// <summary>
        /// Column indexes for text rows; -1 means the column is absent.
        /// </summary>
        private sealed class TextPointLayout
        {
            public int XIndex { get; init; }
            public int YIndex { get; init; }
            public int ZIndex { get; init; }
            public int RedIndex { get; init; } = -1;
            public int GreenIndex { get; init; } = -1;
            public int BlueIndex { get; init; } = -1;
            public int ClassificationIndex { get; init; } = -1;

            /// <summary>
            /// Layout by field count: x, y, z are always columns 0-2. Six fields put RGB in 3-5.
            /// Seven or more put RGB in 4-6, skipping column 3, as in x y z intensity r g b. Eight
            /// or more add a class in column 7. Fewer than six give no color.
            /// </summary>
            public static TextPointLayout FromFieldCount(int fieldCount)
            {
                return new TextPointLayout
                {
                    XIndex = 0,
                    YIndex = 1,
                    ZIndex = 2,
                    RedIndex = fieldCount >= 7 ? 4 : fieldCount >= 6 ? 3 : -1,
                    GreenIndex = fieldCount >= 7 ? 5 : fieldCount >= 6 ? 4 : -1,
                    BlueIndex = fieldCount >= 7 ? 6 : fieldCount >= 6 ? 5 : -1,
                    ClassificationIndex = fieldCount >= 8 ? 7 : -1,
                };
            }
        }

        /// <summary>
        /// VertexCount stays 0 when no vertex element is declared, and the vertex readers then read
        /// nothing.
        /// </summary>
        private sealed class PlyHeader
        {
            public PlyFormat Format { get; set; }
            public long VertexCount { get; set; }
            public List<PlyProperty> VertexProperties { get; } = new List<PlyProperty>();
        }

        /// <summary>
        /// For list properties, ListCountType is the count's type and Type is the item type; for
        /// scalars only Type is used.
        /// </summary>
        private sealed class PlyProperty
        {
            public string Name { get; init; }
            public PlyScalarType Type { get; init; }
            public bool IsList { get; init; }
            public PlyScalarType ListCountType { get; init; }
        }

        /// <summary>
        /// Indexes into the vertex property list, -1 when not found. These indexes count
        /// properties, not ASCII fields, which is why the ASCII reader tracks its field index
        /// separately.
        /// </summary>
        private sealed class PlyVertexLayout
        {
            public int XIndex { get; init; } = -1;
            public int YIndex { get; init; } = -1;
            public int ZIndex { get; init; } = -1;
            public int RedIndex { get; init; } = -1;
            public int GreenIndex { get; init; } = -1;
            public int BlueIndex { get; init; } = -1;
            public int ClassificationIndex { get; init; } = -1;
            /// <summary>
            /// All three axes must exist; otherwise vertices are read but not imported.
            /// </summary>
            public bool HasPosition => XIndex >= 0 && YIndex >= 0 && ZIndex >= 0;

            public static PlyVertexLayout Create(IReadOnlyList<PlyProperty> properties)
            {
                return new PlyVertexLayout
                {
                    XIndex = FindPropertyIndex(properties, "x"),
                    YIndex = FindPropertyIndex(properties, "y"),
                    ZIndex = FindPropertyIndex(properties, "z"),
                    RedIndex = FindPropertyIndex(properties, "red", "r", "diffuse_red"),
                    GreenIndex = FindPropertyIndex(properties, "green", "g", "diffuse_green"),
                    BlueIndex = FindPropertyIndex(properties, "blue", "b", "diffuse_blue"),
                    ClassificationIndex = FindPropertyIndex(properties,
                        "classification",
                        "class",
                        "class_id",
                        "classid",
                        "classification_code",
                        "classificationcode",
                        "asprs_classification",
                        "asprsclassification",
                        "label",
                        "category",
                        "semantic_class",
                        "semanticclass"),
                };
            }

            /// <summary>
            /// Names are compared after NormalizeHeader on both sides, so "class_id" and "classid"
            /// both match a property named ClassId. The first property in declaration order wins.
            /// </summary>
            private static int FindPropertyIndex(IReadOnlyList<PlyProperty> properties, params string[] names)
            {
                for (int i = 0; i < properties.Count; i++)
                {
                    string propertyName = NormalizeHeader(properties[i].Name);
                    if (names.Any(name => string.Equals(propertyName, NormalizeHeader(name), StringComparison.OrdinalIgnoreCase)))
                    {
                        return i;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Receives each accepted point already in document coordinates, with its class or point
        /// value and optional color.
        /// </summary>
        internal interface IPointCloudSink
        {
            void Add(Point3d point, double pointValue, Color? color);
        }

        /// <summary>
        /// Per-file conversion settings. Convert produces final document coordinates,
        /// CreateFilterPoint gives the unit-scaled point the voxel filter uses, and
        /// TryGetWorldCoordinate serves geographic clipping.
        /// </summary>
        private sealed class ConversionContext
        {
            public CoordinateTransformer SourceTransformer { get; init; }
            public CoordinateTransformer TargetTransformer { get; init; }
            public double SourceUnitMeters { get; init; } = 1.0;
            public double MetersToDoc { get; init; } = 1.0;
            public bool UseNativeTargetCoordinates { get; init; }

            /// <summary>
            /// In native or raw mode each axis is scaled by source meters per unit and then
            /// metersToDoc. With 0.3048 and 1000, x = 100 gives 30480. Otherwise X/Y go through the
            /// source transformer to world and the target transformer back to model. Z is only
            /// scaled, never reprojected.
            /// </summary>
            public Point3d Convert(double x, double y, double z)
            {
                if (UseNativeTargetCoordinates || SourceTransformer is null)
                {
                    return new Point3d(
                        x * SourceUnitMeters * MetersToDoc,
                        y * SourceUnitMeters * MetersToDoc,
                        z * SourceUnitMeters * MetersToDoc);
                }

                var world = SourceTransformer.ModelToWorld(new syrarix.Core.Geometry.Vector3d(
                    x * SourceUnitMeters,
                    y * SourceUnitMeters,
                    0.0));
                var model = TargetTransformer.WorldToModel(world);
                return new Point3d(
                    model.X * MetersToDoc,
                    model.Y * MetersToDoc,
                    z * SourceUnitMeters * MetersToDoc);
            }

            /// <summary>
            /// No CRS transform, only unit scaling. Voxel cells therefore follow the source axes,
            /// and filtering costs no reprojection.
            /// </summary>
            public Point3d CreateFilterPoint(double x, double y, double z)
            {
                return new Point3d(
                    x * SourceUnitMeters * MetersToDoc,
                    y * SourceUnitMeters * MetersToDoc,
                    z * SourceUnitMeters * MetersToDoc);
            }

            /// <summary>
            /// Maps raw source X/Y to world coordinates, reading world X as longitude and Y as
            /// latitude. Returns false without a source transformer, and IsInsideSourceClip then
            /// accepts the point.
            /// </summary>
            public bool TryGetWorldCoordinate(double x, double y, out double lon, out double lat)
            {
                lon = 0;
                lat = 0;
                if (SourceTransformer is null)
                {
                    return false;
                }

                var world = SourceTransformer.ModelToWorld(new syrarix.Core.Geometry.Vector3d(
                    x * SourceUnitMeters,
                    y * SourceUnitMeters,
                    0.0));
                lon = world.X;
                lat = world.Y;
                return true;
            }
        }

        /// <summary>
        /// Unknown is the default when the header has no recognised format line; the PLY reader
        /// throws for it.
        /// </summary>
        private enum PlyFormat
        {
            Unknown,
            Ascii,
            BinaryLittleEndian,
            BinaryBigEndian,
        }

        /// <summary>
        /// Each value's byte width comes from GetPlyScalarByteSize and its decoding from
        /// ReadPlyScalar; both must cover every member.
        /// </summary>
        private enum PlyScalarType
        {
            Int8,
            UInt8,
            Int16,
            UInt16,
            Int32,
            UInt32,
            Float32,
            Float64,
        }
    }
}
