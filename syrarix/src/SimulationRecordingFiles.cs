/*
 * Writes and reads binary recordings of stormwater and wind simulation results, stored as ".jft"
 * files in an analysis folder next to the active Rhino document. A save first streams every
 * Brotli-compressed block (terrain, surface types, probe data, meshes, frames) into a scratch
 * payload file, noting each block's offset and lengths. It then writes a header of magic bytes, an
 * int32 version and an int32 JSON length, then the metadata JSON and the copied payload, and moves
 * the result into place. Opening reads only the header and JSON. The returned recording objects
 * reopen the file and decompress single blocks on demand, with offsets taken relative to the
 * payload start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using syrarix.Data;
using Rhino;

namespace syrarix;

/// <summary>
/// Stateless helper. Every save and open goes through the static methods here, and the nested
/// recording classes reuse its private block and mesh readers.
/// </summary>
internal static class SimulationRecordingFiles
{
    /// <summary>
    /// Written into both the binary header and the JSON metadata. On read, any header version from
    /// 1 up to this value is accepted.
    /// </summary>
    private const int CurrentVersion = 2;
    private const string StormwaterAnalysisKind = "Stormwater";
    private const string WindAnalysisKind = "Wind";
    private const string StormwaterSurfacePayloadKind = "StormwaterSurfaceSnapshots";
    private const string WindSurfacePayloadKind = "WindSurfaceFrames";
    /// <summary>
    /// Subfolder name, created either beside the saved Rhino document or under the temp directory.
    /// </summary>
    private const string AnalysisDirectoryName = "syrarix.Analysis";
    /// <summary>
    /// Four ASCII bytes at the start of every binary recording. TryReadMetadata compares them
    /// before it trusts the version and length fields that follow.
    /// </summary>
    private static readonly byte[] BinaryMagic = Encoding.ASCII.GetBytes("JFTB");

    /// <summary>
    /// The caller supplies frames through callbacks, so only one frame's depth and two momentum
    /// buffers are in memory at a time. Each frame is compressed and appended to the payload before
    /// the next one is requested.
    /// </summary>
    public static SimulationRecordingEntry SaveStormwaterSurfaceRecording(
        int number,
        double startTime,
        double endTime,
        Unit timelineUnit,
        double timeUnitScale,
        double playbackDurationSeconds,
        float[] terrain,
        int width,
        int height,
        float cellSize,
        float originX,
        float originY,
        int frameCount,
        Func<int, double> getFrameTimeSeconds,
        Func<int, float[]> getFrameDepth,
        Action<int, float[], float[]> getFrameMomentum,
        byte[]? surfaceTypes = null)
    {
        if (terrain == null) throw new ArgumentNullException(nameof(terrain));
        // Checked multiplication throws OverflowException on a huge grid instead of wrapping. A
        // zero dimension yields cellCount 0, which the next line rejects.
        int cellCount = checked(width * height);
        if (cellCount <= 0 || terrain.Length < cellCount) throw new ArgumentException("Stormwater terrain data does not match the grid dimensions.", nameof(terrain));
        if (surfaceTypes != null && surfaceTypes.Length < cellCount) throw new ArgumentException("Stormwater surface type data does not match the grid dimensions.", nameof(surfaceTypes));
        if (frameCount <= 0) throw new ArgumentOutOfRangeException(nameof(frameCount));

        var createdAtUtc = DateTime.UtcNow;
        string analysisKind = StormwaterAnalysisKind;
        string filePath = ResolveRecordingFilePath(analysisKind, createdAtUtc);
        // Scratch payload path with a random GUID in its name, so concurrent saves never share a
        // payload file.
        string payloadPath = Path.Combine(Constants.TempDirectoryPath, $"jft-payload-{Guid.NewGuid():N}.tmp");
        // The header and payload are assembled here first and moved over filePath only once
        // complete, so a failed save leaves no half-written ".jft" file.
        string tempOutputPath = filePath + ".tmp";

        try
        {
            // The payload file lives under the temp directory, which may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(payloadPath)!);
            BlockMetadata terrainBlock;
            BlockMetadata? surfaceTypesBlock = null;
            var frames = new List<StormwaterFrameMetadata>(frameCount);
            // Reused for every frame: getFrameMomentum overwrites them, and their contents are
            // compressed into the block before the next frame is requested.
            float[] frameQx = new float[cellCount];
            float[] frameQy = new float[cellCount];

            using (var output = new FileStream(payloadPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Only the first cellCount values are stored, even if terrain is longer. The
                // terrain block is always the first block, at payload offset 0.
                terrainBlock = WriteCompressedFloatBlock(output, terrain.AsSpan(0, cellCount));
                if (surfaceTypes != null)
                {
                    // Optional block of one byte per cell. Its uncompressed length equals
                    // cellCount, which ReadSurfaceTypes checks on load.
                    surfaceTypesBlock = WriteCompressedBlock(output, stream =>
                    {
                        stream.Write(surfaceTypes, 0, cellCount);
                    }, cellCount);
                }

                for (int index = 0; index < frameCount; index++)
                {
                    float[] depth = getFrameDepth(index);
                    if (depth == null || depth.Length < cellCount)
                    {
                        throw new InvalidDataException($"Stormwater snapshot {index} has invalid depth data.");
                    }

                    // Fills the shared frameQx and frameQy buffers in place. Their contents are
                    // used right away by the block writer below.
                    getFrameMomentum(index, frameQx, frameQy);
                    // Depth, qx and qy go into one block in that order. For a 100 by 50 grid, 5000
                    // cells give 3 × 5000 × 4 = 60000 uncompressed bytes, which ReadFrame splits
                    // at 20000-byte strides.
                    var block = WriteCompressedBlock(output, stream =>
                    {
                        WriteFloats(stream, depth.AsSpan(0, cellCount));
                        WriteFloats(stream, frameQx.AsSpan(0, cellCount));
                        WriteFloats(stream, frameQy.AsSpan(0, cellCount));
                    }, checked(cellCount * sizeof(float) * 3));

                    frames.Add(new StormwaterFrameMetadata
                    {
                        TimeSeconds = getFrameTimeSeconds(index),
                        Block = block
                    });
                }
            }

            if (frames.Count > 0)
            {
                // Stretches the stored end time to cover the last frame. With a time unit scale of
                // 3600, a last frame at 7200 seconds gives 2.0 timeline units, which replaces a
                // smaller endTime such as 1.5.
                endTime = Math.Max(endTime, frames[frames.Count - 1].TimeSeconds / timeUnitScale);
            }

            // Metadata is built only after all blocks are written, because it records every
            // block's offset and compressed length.
            var metadata = CreateMetadata(analysisKind, createdAtUtc, startTime, endTime, timelineUnit, timeUnitScale, playbackDurationSeconds);
            metadata.PayloadKind = StormwaterSurfacePayloadKind;
            metadata.GridWidth = width;
            metadata.GridHeight = height;
            metadata.CellSize = cellSize;
            metadata.OriginX = originX;
            metadata.OriginY = originY;
            metadata.FrameCount = frames.Count;
            metadata.TerrainBlock = terrainBlock;
            metadata.StormwaterSurfaceTypesBlock = surfaceTypesBlock;
            metadata.StormwaterFrames = frames;

            // Writing the header needs the final JSON length, so the payload has to be finished
            // first and is then copied after the JSON.
            WriteBinaryRecording(filePath, tempOutputPath, metadata, payloadPath);
            return CreateEntry(metadata, number, filePath);
        }
        finally
        {
            // Both scratch files are removed on success and failure. After a successful move the
            // .tmp path no longer exists, so that delete does nothing.
            TryDelete(payloadPath);
            TryDelete(tempOutputPath);
        }
    }

    /// <summary>
    /// Returns false instead of throwing for a missing file, an unreadable header, or metadata of
    /// the wrong analysis or payload kind. Only the header and JSON are read here.
    /// </summary>
    public static bool TryOpenStormwaterSurfaceRecording(SimulationRecordingEntry? entry, out StormwaterSurfaceRecording? recording)
    {
        recording = null;
        if (entry == null || string.IsNullOrWhiteSpace(entry.FilePath) || !File.Exists(entry.FilePath)) return false;

        if (!TryReadMetadata(entry.FilePath, out var metadata, out long payloadStart)) return false;
        if (!string.Equals(metadata.AnalysisKind, StormwaterAnalysisKind, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(metadata.PayloadKind, StormwaterSurfacePayloadKind, StringComparison.OrdinalIgnoreCase)) return false;
        // The frame list must match the declared count, and terrain must be present, because
        // ReadTerrain and ReadFrame index these directly.
        if (metadata.FrameCount <= 0 || metadata.StormwaterFrames.Count != metadata.FrameCount || metadata.TerrainBlock == null) return false;

        recording = new StormwaterSurfaceRecording(entry.FilePath, metadata, payloadStart);
        return true;
    }

    /// <summary>
    /// The wind counterpart of the stormwater save. It stores an optional probe mask and area grid,
    /// one mesh block per valid display surface, and one float block per frame, all sized to the
    /// gridWidth × gridHeight atlas.
    /// </summary>
    public static SimulationRecordingEntry SaveWindSurfaceRecording(
        int number,
        double startTime,
        double endTime,
        Unit timelineUnit,
        double timeUnitScale,
        double playbackDurationSeconds,
        int gridWidth,
        int gridHeight,
        bool[] probeMask,
        float[] probeAreas,
        IReadOnlyList<WindSurfaceData> surfaces,
        int frameCount,
        Func<int, WindSurfaceFrameData> getFrame)
    {
        if (frameCount <= 0) throw new ArgumentOutOfRangeException(nameof(frameCount));
        if (getFrame == null) throw new ArgumentNullException(nameof(getFrame));
        // Checked multiplication throws on overflow. The explicit per-dimension test below also
        // rejects negative sizes that could still give a positive product.
        int cellCount = checked(gridWidth * gridHeight);
        if (gridWidth <= 0 || gridHeight <= 0 || cellCount <= 0)
            throw new ArgumentException("Wind recording grid dimensions are invalid.");

        var createdAtUtc = DateTime.UtcNow;
        string analysisKind = WindAnalysisKind;
        string filePath = ResolveRecordingFilePath(analysisKind, createdAtUtc);
        string payloadPath = Path.Combine(Constants.TempDirectoryPath, $"jft-payload-{Guid.NewGuid():N}.tmp");
        string tempOutputPath = filePath + ".tmp";

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(payloadPath)!);
            var frames = new List<WindFrameMetadata>(frameCount);
            BlockMetadata? maskBlock = null;
            BlockMetadata? areaBlock = null;
            // May end up shorter than surfaces, because surfaces without a usable mesh are
            // skipped. ReadSurface indices therefore refer to stored surfaces only.
            var metadataSurfaces = new List<WindSurfaceMetadata>(surfaces?.Count ?? 0);

            using (var output = new FileStream(payloadPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The mask is stored only when it covers the whole atlas. A shorter or null mask
                // leaves maskBlock null and HasProbeMask false on load.
                if (probeMask != null && probeMask.Length >= cellCount)
                {
                    maskBlock = WriteCompressedBlock(output, stream =>
                    {
                        var bytes = new byte[cellCount];
                        for (int i = 0; i < cellCount; i++) bytes[i] = probeMask[i] ? (byte)1 : (byte)0;
                        stream.Write(bytes, 0, bytes.Length);
                    }, cellCount);
                }

                // Same rule as the mask: probe areas shorter than the atlas are not stored at all.
                if (probeAreas != null && probeAreas.Length >= cellCount)
                {
                    areaBlock = WriteCompressedFloatBlock(output, probeAreas.AsSpan(0, cellCount));
                }

                if (surfaces != null)
                {
                    foreach (var surface in surfaces)
                    {
                        // Surfaces without a valid display mesh are left out of the recording
                        // entirely rather than stored without geometry.
                        if (surface.DisplayMesh == null || !surface.DisplayMesh.IsValid) continue;
                        byte[] meshBytes = SerializeMesh(surface.DisplayMesh);
                        // SerializeMesh returns an empty array when the mesh lacks faces or has no
                        // per-vertex texture coordinates. Such surfaces are skipped as well.
                        if (meshBytes.Length == 0) continue;
                        var meshBlock = WriteCompressedBlock(output, stream =>
                        {
                            stream.Write(meshBytes, 0, meshBytes.Length);
                        }, meshBytes.Length);

                        metadataSurfaces.Add(new WindSurfaceMetadata
                        {
                            Id = surface.Id,
                            GridWidth = surface.GridWidth,
                            GridHeight = surface.GridHeight,
                            AtlasX = surface.AtlasX,
                            AtlasY = surface.AtlasY,
                            ProbeAreaSqM = surface.ProbeAreaSqM,
                            LocalUvBoundingBox = FromBoundingBox(surface.LocalUvBoundingBox),
                            BaseWorldBoundingBox = FromBoundingBox(surface.BaseWorldBoundingBox),
                            WorldBoundingBox = FromBoundingBox(surface.WorldBoundingBox),
                            AnalysisTransform = FromTransform(surface.AnalysisTransform),
                            MeshBlock = meshBlock
                        });
                    }
                }

                // Each frame must be exactly the atlas size. A mismatch aborts the whole save, and
                // the finally block removes the partial payload.
                for (int index = 0; index < frameCount; index++)
                {
                    var frame = getFrame(index);
                    int frameCellCount = checked(frame.Width * frame.Height);
                    if (frame.Width <= 0 || frame.Height <= 0 || frame.Values == null || frame.Values.Length < frameCellCount)
                    {
                        throw new InvalidDataException($"Wind recording frame {index} has invalid surface data.");
                    }
                    if (frame.Width != gridWidth || frame.Height != gridHeight)
                    {
                        throw new InvalidDataException($"Wind recording frame {index} dimensions do not match the recorded surface atlas.");
                    }

                    // Stores only Width × Height floats, even when frame.Values is longer.
                    var block = WriteCompressedFloatBlock(output, frame.Values.AsSpan(0, frameCellCount));
                    frames.Add(new WindFrameMetadata
                    {
                        Iteration = frame.Iteration,
                        CaptureTimeSeconds = frame.CaptureTimeSeconds,
                        PlaybackFrameIndex = frame.PlaybackFrameIndex,
                        TimeSeconds = frame.PlaybackTimeSeconds,
                        FieldKind = frame.FieldKind,
                        Width = frame.Width,
                        Height = frame.Height,
                        Block = block
                    });
                }
            }

            if (frames.Count > 0)
            {
                // Same end-time extension as the stormwater save, based on the last frame's
                // playback time.
                endTime = Math.Max(endTime, frames[frames.Count - 1].TimeSeconds / timeUnitScale);
            }

            var metadata = CreateMetadata(analysisKind, createdAtUtc, startTime, endTime, timelineUnit, timeUnitScale, playbackDurationSeconds);
            metadata.PayloadKind = WindSurfacePayloadKind;
            metadata.GridWidth = gridWidth;
            metadata.GridHeight = gridHeight;
            metadata.FrameCount = frames.Count;
            metadata.WindProbeMaskBlock = maskBlock;
            metadata.WindProbeAreaBlock = areaBlock;
            metadata.WindFrames = frames;
            metadata.WindSurfaces = metadataSurfaces;

            WriteBinaryRecording(filePath, tempOutputPath, metadata, payloadPath);
            return CreateEntry(metadata, number, filePath);
        }
        finally
        {
            TryDelete(payloadPath);
            TryDelete(tempOutputPath);
        }
    }

    public static bool TryOpenWindSurfaceRecording(SimulationRecordingEntry? entry, out WindSurfaceRecording? recording)
    {
        recording = null;
        if (entry == null || string.IsNullOrWhiteSpace(entry.FilePath) || !File.Exists(entry.FilePath)) return false;

        if (!TryReadMetadata(entry.FilePath, out var metadata, out long payloadStart)) return false;
        if (!string.Equals(metadata.AnalysisKind, WindAnalysisKind, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(metadata.PayloadKind, WindSurfacePayloadKind, StringComparison.OrdinalIgnoreCase)) return false;
        if (metadata.FrameCount <= 0 || metadata.WindFrames.Count != metadata.FrameCount) return false;

        recording = new WindSurfaceRecording(entry.FilePath, metadata, payloadStart);
        return true;
    }

    /// <summary>
    /// Refills a bound list in one pass. Change events are muted while filling and a single reset
    /// is raised at the end, so bound controls redraw once instead of per row.
    /// </summary>
    public static void LoadEntries(string analysisKind, BindingList<SimulationRecordingEntry> target)
    {
        bool previousRaiseEvents = target.RaiseListChangedEvents;
        target.RaiseListChangedEvents = false;
        try
        {
            target.Clear();
            foreach (var entry in ReadEntries(analysisKind))
            {
                target.Add(entry);
            }
        }
        finally
        {
            target.RaiseListChangedEvents = previousRaiseEvents;
            // Raised even if ReadEntries threw, so bound views always resynchronize with whatever
            // the list now holds.
            target.ResetBindings();
        }
    }

    /// <summary>
    /// Scans the current recording folder for ".jft" files of the given analysis kind. Each entry
    /// is numbered by creation order, and the list is returned newest first.
    /// </summary>
    private static List<SimulationRecordingEntry> ReadEntries(string analysisKind)
    {
        string recordingDir = ResolveRecordingDirectory();
        if (!Directory.Exists(recordingDir)) return new List<SimulationRecordingEntry>();

        var entries = new List<(RecordingMetadata Metadata, string FilePath)>();
        // Only the top-level folder is searched. Subfolders are never listed.
        foreach (string file in Directory.EnumerateFiles(recordingDir, "*.jft", SearchOption.TopDirectoryOnly))
        {
            // Any exception while reading one file skips just that file, so a single damaged or
            // locked recording does not hide the others.
            try
            {
                if (!TryReadMetadata(file, out var metadata, out _)) continue;
                if (!string.Equals(metadata.AnalysisKind, analysisKind, StringComparison.OrdinalIgnoreCase)) continue;
                entries.Add((metadata, file));
            }
            catch
            {
            }
        }

        // Numbers follow creation order: files made at 09:00, 10:00 and 11:00 get 1, 2 and 3. The
        // final list is then reversed to 3, 2, 1, so the newest appears first but keeps its
        // highest number.
        return entries
            .OrderBy(item => item.Metadata.CreatedAtUtc)
            .Select((item, index) => CreateEntry(item.Metadata, index + 1, item.FilePath))
            .OrderByDescending(entry => entry.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Does nothing for a null entry or a missing file. Delete errors such as a locked file reach
    /// the caller.
    /// </summary>
    public static void DeleteEntryFile(SimulationRecordingEntry? entry)
    {
        if (entry == null || string.IsNullOrWhiteSpace(entry.FilePath) || !File.Exists(entry.FilePath)) return;
        File.Delete(entry.FilePath);
    }

    /// <summary>
    /// Assembles the final file from the header, the JSON metadata and the finished payload, then
    /// moves it into place.
    /// </summary>
    private static void WriteBinaryRecording(string filePath, string tempOutputPath, RecordingMetadata metadata, string payloadPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        // Indented JSON keeps the metadata readable in a text viewer. Its byte length is written
        // before it so readers can skip straight to the payload.
        byte[] metadataBytes = JsonSerializer.SerializeToUtf8Bytes(metadata, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        using (var output = new FileStream(tempOutputPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
        {
            // BinaryWriter writes the two int32 values little-endian, 4 bytes each. The payload
            // therefore starts at 12 + metadataBytes.Length.
            writer.Write(BinaryMagic);
            writer.Write(CurrentVersion);
            writer.Write(metadataBytes.Length);
            writer.Write(metadataBytes);
            writer.Flush();

            // The writer is flushed first so its buffered header lands before the raw payload
            // copy, which goes straight to the underlying stream.
            using var payload = new FileStream(payloadPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            payload.CopyTo(output);
        }

        // Overwrite is allowed, though the GUID in the file name makes a clash with an existing
        // file unlikely.
        File.Move(tempOutputPath, filePath, overwrite: true);
    }

    /// <summary>
    /// Each call makes a new random Id. The unit is stored by name so CreateEntry can parse it
    /// back.
    /// </summary>
    private static RecordingMetadata CreateMetadata(string analysisKind, DateTime createdAtUtc, double startTime, double endTime, Unit timelineUnit, double timeUnitScale, double playbackDurationSeconds)
    {
        return new RecordingMetadata
        {
            Version = CurrentVersion,
            Id = Guid.NewGuid(),
            AnalysisKind = analysisKind,
            CreatedAtUtc = createdAtUtc,
            StartTime = startTime,
            EndTime = endTime,
            TimelineUnit = timelineUnit.ToString(),
            TimeUnitScale = timeUnitScale,
            PlaybackDurationSeconds = playbackDurationSeconds
        };
    }

    /// <summary>
    /// Opens the file fresh for each block and allows shared access. It seeks to payloadStart +
    /// block.Offset and reads exactly CompressedLength bytes; a short file raises
    /// EndOfStreamException.
    /// </summary>
    private static byte[] ReadCompressedBlock(string filePath, long payloadStart, BlockMetadata block)
    {
        var compressed = new byte[block.CompressedLength];
        using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            file.Seek(payloadStart + block.Offset, SeekOrigin.Begin);
            file.ReadExactly(compressed);
        }

        using var source = new MemoryStream(compressed);
        using var brotli = new System.IO.Compression.BrotliStream(source, System.IO.Compression.CompressionMode.Decompress);
        // UncompressedLength is used only as the starting capacity. The real length is whatever
        // Brotli produces, and callers compare it against what they expect.
        using var output = new MemoryStream(block.UncompressedLength);
        brotli.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// Records the stream position before compression. The compressed length is the distance moved
    /// once the Brotli stream is closed.
    /// </summary>
    private static BlockMetadata WriteCompressedFloatBlock(Stream output, ReadOnlySpan<float> values)
    {
        long offset = output.Position;
        // The Brotli stream must be disposed before Position is read, because disposal flushes the
        // final compressed bytes. leaveOpen keeps the payload stream usable for the next block.
        using (var brotli = new System.IO.Compression.BrotliStream(output, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
        {
            WriteFloats(brotli, values);
        }

        // Offsets are relative to the payload file, which becomes relative to payloadStart once it
        // is copied after the header.
        return new BlockMetadata
        {
            Offset = offset,
            CompressedLength = checked((int)(output.Position - offset)),
            UncompressedLength = checked(values.Length * sizeof(float))
        };
    }

    /// <summary>
    /// Like WriteCompressedFloatBlock, but the caller writes arbitrary bytes through the callback
    /// and states the uncompressed length itself.
    /// </summary>
    private static BlockMetadata WriteCompressedBlock(Stream output, Action<Stream> writeUncompressed, int uncompressedLength)
    {
        long offset = output.Position;
        using (var brotli = new System.IO.Compression.BrotliStream(output, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
        {
            writeUncompressed(brotli);
        }

        return new BlockMetadata
        {
            Offset = offset,
            CompressedLength = checked((int)(output.Position - offset)),
            UncompressedLength = uncompressedLength
        };
    }

    /// <summary>
    /// Reinterprets the floats as raw bytes in the machine's native byte order, with no per-value
    /// conversion. Readers restore them the same way with Buffer.BlockCopy.
    /// </summary>
    private static void WriteFloats(Stream stream, ReadOnlySpan<float> values)
    {
        stream.Write(MemoryMarshal.AsBytes(values));
    }

    /// <summary>
    /// Layout: int32 format 1, vertex count and xyz floats, UV count and uv floats, face count,
    /// then per face a quad flag byte and four int32 indices. A 4-vertex single-quad mesh takes 4 +
    /// 4 + 48 + 4 + 32 + 4 + 17 = 113 bytes.
    /// </summary>
    private static byte[] SerializeMesh(Rhino.Geometry.Mesh mesh)
    {
        // An empty array means the mesh cannot be stored. Texture coordinates must match vertices
        // one to one, because DeserializeMesh rejects any other count.
        if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0 || mesh.TextureCoordinates.Count != mesh.Vertices.Count)
        {
            return Array.Empty<byte>();
        }

        using var ms = new MemoryStream();
        using (var writer = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            // Format marker for the mesh block. DeserializeMesh accepts only this value.
            writer.Write(1);
            writer.Write(mesh.Vertices.Count);
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                var vertex = mesh.Vertices[i];
                writer.Write(vertex.X);
                writer.Write(vertex.Y);
                writer.Write(vertex.Z);
            }

            writer.Write(mesh.TextureCoordinates.Count);
            for (int i = 0; i < mesh.TextureCoordinates.Count; i++)
            {
                var uv = mesh.TextureCoordinates[i];
                writer.Write(uv.X);
                writer.Write(uv.Y);
            }

            writer.Write(mesh.Faces.Count);
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var face = mesh.Faces[i];
                // All four indices are written for every face. The reader uses D only when the
                // quad flag is set.
                writer.Write(face.IsQuad);
                writer.Write(face.A);
                writer.Write(face.B);
                writer.Write(face.C);
                writer.Write(face.D);
            }
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Reverses SerializeMesh and throws InvalidDataException on an empty block, an unknown format
    /// value, zero vertices or faces, or a UV count that differs from the vertex count.
    /// </summary>
    private static Rhino.Geometry.Mesh DeserializeMesh(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            throw new InvalidDataException("Wind surface mesh block is empty.");
        }

        using var ms = new MemoryStream(bytes);
        using var reader = new BinaryReader(ms, Encoding.UTF8, leaveOpen: false);
        int version = reader.ReadInt32();
        if (version != 1)
        {
            throw new InvalidDataException("Wind surface mesh block has an unsupported version.");
        }

        var mesh = new Rhino.Geometry.Mesh();
        int vertexCount = reader.ReadInt32();
        if (vertexCount <= 0) throw new InvalidDataException("Wind surface mesh has no vertices.");
        for (int i = 0; i < vertexCount; i++)
        {
            mesh.Vertices.Add(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        int uvCount = reader.ReadInt32();
        // This check matches the rule SerializeMesh enforced when writing.
        if (uvCount != vertexCount) throw new InvalidDataException("Wind surface mesh UV count does not match the vertex count.");
        for (int i = 0; i < uvCount; i++)
        {
            mesh.TextureCoordinates.Add(reader.ReadSingle(), reader.ReadSingle());
        }

        int faceCount = reader.ReadInt32();
        if (faceCount <= 0) throw new InvalidDataException("Wind surface mesh has no faces.");
        for (int i = 0; i < faceCount; i++)
        {
            bool isQuad = reader.ReadBoolean();
            int a = reader.ReadInt32();
            int b = reader.ReadInt32();
            int c = reader.ReadInt32();
            int d = reader.ReadInt32();
            // Triangles are rebuilt from A, B and C only. The stored D is read just to keep the
            // reader aligned with the next face.
            if (isQuad)
            {
                mesh.Faces.AddFace(a, b, c, d);
            }
            else
            {
                mesh.Faces.AddFace(a, b, c);
            }
        }

        // Normals are not stored, so they are recomputed from the rebuilt faces before the mesh is
        // compacted.
        mesh.Normals.ComputeNormals();
        mesh.Compact();
        return mesh;
    }

    /// <summary>
    /// An invalid box is stored with only IsValid false and zero coordinates, so ToBoundingBox can
    /// map it back to BoundingBox.Empty.
    /// </summary>
    private static BoundingBoxMetadata FromBoundingBox(Rhino.Geometry.BoundingBox bounds)
    {
        if (!bounds.IsValid)
        {
            return new BoundingBoxMetadata { IsValid = false };
        }

        return new BoundingBoxMetadata
        {
            IsValid = true,
            MinX = bounds.Min.X,
            MinY = bounds.Min.Y,
            MinZ = bounds.Min.Z,
            MaxX = bounds.Max.X,
            MaxY = bounds.Max.Y,
            MaxZ = bounds.Max.Z
        };
    }

    /// <summary>
    /// Null or invalid metadata gives BoundingBox.Empty instead of a box made from zero
    /// coordinates.
    /// </summary>
    private static Rhino.Geometry.BoundingBox ToBoundingBox(BoundingBoxMetadata metadata)
    {
        if (metadata == null || !metadata.IsValid) return Rhino.Geometry.BoundingBox.Empty;
        return new Rhino.Geometry.BoundingBox(
            metadata.MinX,
            metadata.MinY,
            metadata.MinZ,
            metadata.MaxX,
            metadata.MaxY,
            metadata.MaxZ);
    }

    /// <summary>
    /// An unset transform is saved as identity, so every stored surface has 16 usable values.
    /// </summary>
    private static TransformMetadata FromTransform(Rhino.Geometry.Transform transform)
    {
        if (transform == Rhino.Geometry.Transform.Unset)
        {
            transform = Rhino.Geometry.Transform.Identity;
        }

        // Stored row by row: indices 0 to 3 hold row 0, 4 to 7 row 1, and so on. ToTransform
        // relies on this order.
        return new TransformMetadata
        {
            Values = new[]
            {
                transform.M00, transform.M01, transform.M02, transform.M03,
                transform.M10, transform.M11, transform.M12, transform.M13,
                transform.M20, transform.M21, transform.M22, transform.M23,
                transform.M30, transform.M31, transform.M32, transform.M33
            }
        };
    }

    /// <summary>
    /// Missing data or any count other than 16 gives identity instead of a partly filled matrix.
    /// </summary>
    private static Rhino.Geometry.Transform ToTransform(TransformMetadata? metadata)
    {
        if (metadata?.Values == null || metadata.Values.Length != 16)
        {
            return Rhino.Geometry.Transform.Identity;
        }

        var values = metadata.Values;
        var transform = Rhino.Geometry.Transform.Identity;
        transform.M00 = values[0]; transform.M01 = values[1]; transform.M02 = values[2]; transform.M03 = values[3];
        transform.M10 = values[4]; transform.M11 = values[5]; transform.M12 = values[6]; transform.M13 = values[7];
        transform.M20 = values[8]; transform.M21 = values[9]; transform.M22 = values[10]; transform.M23 = values[11];
        transform.M30 = values[12]; transform.M31 = values[13]; transform.M32 = values[14]; transform.M33 = values[15];
        return transform;
    }

    /// <summary>
    /// Turns stored metadata into the list entry shown to the user. The creation time is converted
    /// to local time, and number is the caller's display position.
    /// </summary>
    private static SimulationRecordingEntry CreateEntry(RecordingMetadata metadata, int number, string filePath)
    {
        Unit timelineUnit = Unit.None;
        // Parsing ignores case. The result is discarded, so an unrecognized name simply leaves
        // whatever value TryParse produces.
        _ = Enum.TryParse(metadata.TimelineUnit, true, out timelineUnit);

        // A file whose metadata has no payload kind or no frames is listed as having no playback
        // data.
        bool hasPayload = !string.IsNullOrWhiteSpace(metadata.PayloadKind) && metadata.FrameCount > 0;
        var entry = SimulationRecordingEntry.Create(
            metadata.AnalysisKind,
            number,
            metadata.CreatedAtUtc.ToLocalTime(),
            metadata.StartTime,
            metadata.EndTime,
            timelineUnit,
            metadata.TimeUnitScale,
            metadata.PlaybackDurationSeconds,
            filePath,
            hasPayload,
            metadata.FrameCount,
            metadata.PayloadKind);
        // Metadata without an Id gets a new one here. That Id is not written back, so it differs
        // on each load.
        entry.Id = metadata.Id == Guid.Empty ? Guid.NewGuid() : metadata.Id;
        return entry;
    }

    /// <summary>
    /// Reads only the metadata and reports where the payload begins. It returns false for an empty
    /// file, a bad magic value, an unsupported version or an out-of-range length. JSON errors and
    /// I/O errors are thrown.
    /// </summary>
    private static bool TryReadMetadata(string filePath, out RecordingMetadata metadata, out long payloadStart)
    {
        metadata = null!;
        payloadStart = 0;
        using var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (file.Length <= 0) return false;

        int firstByte = file.ReadByte();
        file.Position = 0;

        // A file starting with '{' is read as plain JSON metadata with no binary header.
        // payloadStart stays 0 and no block data is expected.
        if (firstByte == '{')
        {
            string json = File.ReadAllText(filePath);
            metadata = JsonSerializer.Deserialize<RecordingMetadata>(json)!;
            return metadata != null;
        }

        using var reader = new BinaryReader(file, Encoding.UTF8, leaveOpen: true);
        byte[] magic = reader.ReadBytes(BinaryMagic.Length);
        // ReadBytes returns fewer bytes at end of file, so the length check catches files shorter
        // than the magic.
        if (magic.Length != BinaryMagic.Length || !magic.SequenceEqual(BinaryMagic)) return false;
        int version = reader.ReadInt32();
        // Versions from 1 up to CurrentVersion are readable. Newer or nonsensical values are
        // refused.
        if (version <= 0 || version > CurrentVersion) return false;
        int length = reader.ReadInt32();
        // Rejects a zero, negative or impossible JSON length before allocating for it.
        if (length <= 0 || length > file.Length) return false;
        byte[] metadataBytes = reader.ReadBytes(length);
        metadata = JsonSerializer.Deserialize<RecordingMetadata>(metadataBytes)!;
        // After the JSON, the stream sits exactly where the payload begins. Every block offset is
        // added to this position.
        payloadStart = file.Position;
        return metadata != null;
    }

    /// <summary>
    /// Builds the name from the document base name, the analysis kind, the local time as
    /// yyyyMMdd-HHmmss, and a 32-digit GUID. Two saves in the same second therefore still get
    /// distinct files.
    /// </summary>
    private static string ResolveRecordingFilePath(string analysisKind, DateTime createdAtUtc)
    {
        string directory = ResolveRecordingDirectory();
        Directory.CreateDirectory(directory);
        string baseName = ResolveRhinoFileBaseName();
        string timestamp = createdAtUtc.ToLocalTime().ToString("yyyyMMdd-HHmmss");
        Guid uniqueId = Guid.NewGuid();
        // The ".jft" extension is what ReadEntries filters on when listing.
        return Path.Combine(directory, $"{baseName}-{analysisKind}-{timestamp}-{uniqueId:N}.jft");
    }

    /// <summary>
    /// Recordings go beside the active saved document. An unsaved document or no active document
    /// uses the temp directory, so the list of recordings follows the open document.
    /// </summary>
    private static string ResolveRecordingDirectory()
    {
        string? activePath = RhinoDoc.ActiveDoc?.Path;
        if (!string.IsNullOrWhiteSpace(activePath))
        {
            string? folderPath = Path.GetDirectoryName(activePath);
            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                return Path.Combine(folderPath, AnalysisDirectoryName);
            }
        }

        return Path.Combine(Constants.TempDirectoryPath, AnalysisDirectoryName);
    }

    /// <summary>
    /// "Unsaved" marks recordings made before the document had a path.
    /// </summary>
    private static string ResolveRhinoFileBaseName()
    {
        string? activePath = RhinoDoc.ActiveDoc?.Path;
        if (!string.IsNullOrWhiteSpace(activePath))
        {
            return SanitizeFileName(Path.GetFileNameWithoutExtension(activePath));
        }

        return "Unsaved";
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with '_'. A blank name becomes
    /// "Untitled".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "Untitled";

        foreach (char invalidChar in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalidChar, '_');
        }

        return value;
    }

    /// <summary>
    /// Deletion is best effort, since it runs in finally blocks where a second exception would hide
    /// the first.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// JSON-serialized header for both analysis kinds. Only the fields of the matching payload kind
    /// are filled, and block fields stay null when no block was written.
    /// </summary>
    internal sealed class RecordingMetadata
    {
        public int Version { get; set; } = CurrentVersion;
        public Guid Id { get; set; }
        public string AnalysisKind { get; set; } = string.Empty;
        public DateTime CreatedAtUtc { get; set; }
        public double StartTime { get; set; }
        public double EndTime { get; set; }
        public string TimelineUnit { get; set; } = Unit.None.ToString();
        public double TimeUnitScale { get; set; } = 1.0;
        public double PlaybackDurationSeconds { get; set; } = 1.0;
        public string PayloadKind { get; set; } = string.Empty;
        public int GridWidth { get; set; }
        public int GridHeight { get; set; }
        public float CellSize { get; set; }
        public float OriginX { get; set; }
        public float OriginY { get; set; }
        public int FrameCount { get; set; }
        public BlockMetadata? TerrainBlock { get; set; }
        public BlockMetadata? StormwaterSurfaceTypesBlock { get; set; }
        public BlockMetadata? WindProbeMaskBlock { get; set; }
        public BlockMetadata? WindProbeAreaBlock { get; set; }
        public List<StormwaterFrameMetadata> StormwaterFrames { get; set; } = new List<StormwaterFrameMetadata>();
        public List<WindFrameMetadata> WindFrames { get; set; } = new List<WindFrameMetadata>();
        public List<WindSurfaceMetadata> WindSurfaces { get; set; } = new List<WindSurfaceMetadata>();
    }

    /// <summary>
    /// Locates one compressed block. Offset is from the payload start, and UncompressedLength is a
    /// size hint for decompression.
    /// </summary>
    internal sealed class BlockMetadata
    {
        public long Offset { get; set; }
        public int CompressedLength { get; set; }
        public int UncompressedLength { get; set; }
    }

    /// <summary>
    /// TimeSeconds is in seconds and is divided by TimeUnitScale when the end time is extended.
    /// </summary>
    internal sealed class StormwaterFrameMetadata
    {
        public double TimeSeconds { get; set; }
        public BlockMetadata Block { get; set; } = new BlockMetadata();
    }

    /// <summary>
    /// Per-frame wind data. Width and Height are kept per frame and drive ReadFrameValues, although
    /// saving requires them to equal the atlas size.
    /// </summary>
    internal sealed class WindFrameMetadata
    {
        public ulong Iteration { get; set; }
        public double CaptureTimeSeconds { get; set; }
        public long PlaybackFrameIndex { get; set; }
        public double TimeSeconds { get; set; }
        public string FieldKind { get; set; } = string.Empty;
        public int Width { get; set; }
        public int Height { get; set; }
        public BlockMetadata Block { get; set; } = new BlockMetadata();
    }

    /// <summary>
    /// Per-surface placement in the shared atlas, plus bounding boxes, transform and a pointer to
    /// the serialized display mesh block.
    /// </summary>
    internal sealed class WindSurfaceMetadata
    {
        public Guid Id { get; set; }
        public int GridWidth { get; set; }
        public int GridHeight { get; set; }
        public int AtlasX { get; set; }
        public int AtlasY { get; set; }
        public float ProbeAreaSqM { get; set; }
        public BoundingBoxMetadata LocalUvBoundingBox { get; set; } = new BoundingBoxMetadata();
        public BoundingBoxMetadata BaseWorldBoundingBox { get; set; } = new BoundingBoxMetadata();
        public BoundingBoxMetadata WorldBoundingBox { get; set; } = new BoundingBoxMetadata();
        public TransformMetadata AnalysisTransform { get; set; } = new TransformMetadata();
        public BlockMetadata MeshBlock { get; set; } = new BlockMetadata();
    }

    /// <summary>
    /// IsValid distinguishes an empty box from a real box at the origin.
    /// </summary>
    internal sealed class BoundingBoxMetadata
    {
        public bool IsValid { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MinZ { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double MaxZ { get; set; }
    }

    /// <summary>
    /// Holds 16 matrix values in row order, or is empty when nothing was stored.
    /// </summary>
    internal sealed class TransformMetadata
    {
        public double[] Values { get; set; } = Array.Empty<double>();
    }

    /// <summary>
    /// Immutable frame handed to the save callback. Values is not copied, so the caller's array is
    /// read during the save.
    /// </summary>
    internal readonly struct WindSurfaceFrameData
    {
        public WindSurfaceFrameData(ulong iteration, double captureTimeSeconds, long playbackFrameIndex, double playbackTimeSeconds, string fieldKind, int width, int height, float[] values)
        {
            Iteration = iteration;
            CaptureTimeSeconds = captureTimeSeconds;
            PlaybackFrameIndex = playbackFrameIndex;
            PlaybackTimeSeconds = playbackTimeSeconds;
            // A null field kind is stored as an empty string so the JSON always has a value.
            FieldKind = fieldKind ?? string.Empty;
            Width = width;
            Height = height;
            Values = values;
        }

        public ulong Iteration { get; }
        public double CaptureTimeSeconds { get; }
        public long PlaybackFrameIndex { get; }
        public double PlaybackTimeSeconds { get; }
        public string FieldKind { get; }
        public int Width { get; }
        public int Height { get; }
        public float[] Values { get; }
    }

    /// <summary>
    /// Surface description used both as save input and as ReadSurface's result. On read,
    /// DisplayMesh is a freshly deserialized mesh.
    /// </summary>
    internal readonly struct WindSurfaceData
    {
        public WindSurfaceData(Guid id, int gridWidth, int gridHeight, int atlasX, int atlasY, float probeAreaSqM,
            Rhino.Geometry.BoundingBox localUvBoundingBox, Rhino.Geometry.Transform analysisTransform,
            Rhino.Geometry.BoundingBox baseWorldBoundingBox, Rhino.Geometry.BoundingBox worldBoundingBox,
            Rhino.Geometry.Mesh displayMesh)
        {
            Id = id;
            GridWidth = gridWidth;
            GridHeight = gridHeight;
            AtlasX = atlasX;
            AtlasY = atlasY;
            ProbeAreaSqM = probeAreaSqM;
            LocalUvBoundingBox = localUvBoundingBox;
            AnalysisTransform = analysisTransform;
            BaseWorldBoundingBox = baseWorldBoundingBox;
            WorldBoundingBox = worldBoundingBox;
            DisplayMesh = displayMesh;
        }

        public Guid Id { get; }
        public int GridWidth { get; }
        public int GridHeight { get; }
        public int AtlasX { get; }
        public int AtlasY { get; }
        public float ProbeAreaSqM { get; }
        public Rhino.Geometry.BoundingBox LocalUvBoundingBox { get; }
        public Rhino.Geometry.Transform AnalysisTransform { get; }
        public Rhino.Geometry.BoundingBox BaseWorldBoundingBox { get; }
        public Rhino.Geometry.BoundingBox WorldBoundingBox { get; }
        public Rhino.Geometry.Mesh DisplayMesh { get; }
    }

    /// <summary>
    /// Read handle for a stormwater recording. It keeps only the path, metadata and payload start,
    /// and opens the file again for each read, so the file must stay in place while the handle is
    /// used.
    /// </summary>
    public sealed class StormwaterSurfaceRecording
    {
        private readonly string _filePath;
        private readonly RecordingMetadata _metadata;
        private readonly long _payloadStart;

        internal StormwaterSurfaceRecording(string filePath, RecordingMetadata metadata, long payloadStart)
        {
            _filePath = filePath;
            _metadata = metadata;
            _payloadStart = payloadStart;
        }

        public int GridWidth => _metadata.GridWidth;
        public int GridHeight => _metadata.GridHeight;
        public float CellSize => _metadata.CellSize;
        public float OriginX => _metadata.OriginX;
        public float OriginY => _metadata.OriginY;
        public int FrameCount => _metadata.FrameCount;
        /// <summary>
        /// Throws OverflowException rather than returning a wrapped count for corrupt dimensions.
        /// </summary>
        public int CellCount => checked(GridWidth * GridHeight);

        /// <summary>
        /// Returns -1.0 for an out-of-range index instead of throwing, unlike ReadFrame.
        /// </summary>
        public double GetFrameTimeSeconds(int index)
        {
            if (index < 0 || index >= _metadata.StormwaterFrames.Count) return -1.0;
            return _metadata.StormwaterFrames[index].TimeSeconds;
        }

        /// <summary>
        /// Returns a new array of exactly CellCount floats, or throws if the block is missing or
        /// decompresses to a different size.
        /// </summary>
        public float[] ReadTerrain()
        {
            if (_metadata.TerrainBlock == null) throw new InvalidDataException("Stormwater recording is missing terrain data.");
            return ReadFloatBlock(_metadata.TerrainBlock, CellCount);
        }

        /// <summary>
        /// An empty array means no surface types were recorded. Callers should check its length
        /// before indexing by cell.
        /// </summary>
        public byte[] ReadSurfaceTypes()
        {
            if (_metadata.StormwaterSurfaceTypesBlock == null) return Array.Empty<byte>();

            byte[] bytes = ReadCompressedBlock(_filePath, _payloadStart, _metadata.StormwaterSurfaceTypesBlock);
            if (bytes.Length != CellCount) throw new InvalidDataException("Stormwater surface type block has an unexpected size.");
            return bytes;
        }

        /// <summary>
        /// Fills caller-owned buffers so playback can reuse them across frames. Each buffer must
        /// hold at least CellCount values, and only the first CellCount are written.
        /// </summary>
        public void ReadFrame(int index, float[] depth, float[] qx, float[] qy)
        {
            if (index < 0 || index >= _metadata.StormwaterFrames.Count) throw new ArgumentOutOfRangeException(nameof(index));

            int cellCount = CellCount;
            if (depth == null || depth.Length < cellCount || qx == null || qx.Length < cellCount || qy == null || qy.Length < cellCount)
            {
                throw new ArgumentException("Stormwater frame buffers are too small.");
            }

            byte[] bytes = ReadCompressedBlock(_filePath, _payloadStart, _metadata.StormwaterFrames[index].Block);
            // Matches the size written at save time. A 5000-cell grid must decompress to exactly
            // 60000 bytes.
            int expectedBytes = checked(cellCount * sizeof(float) * 3);
            if (bytes.Length != expectedBytes) throw new InvalidDataException("Stormwater frame block has an unexpected size.");

            // Depth sits at byte 0, qx at one stride and qy at two strides. Buffer.BlockCopy
            // counts in bytes, not floats.
            int stride = checked(cellCount * sizeof(float));
            Buffer.BlockCopy(bytes, 0, depth, 0, stride);
            Buffer.BlockCopy(bytes, stride, qx, 0, stride);
            Buffer.BlockCopy(bytes, stride * 2, qy, 0, stride);
        }

        /// <summary>
        /// Shared by terrain reads. The byte count must equal expectedFloatCount × 4 before the
        /// bytes are reinterpreted as floats.
        /// </summary>
        private float[] ReadFloatBlock(BlockMetadata block, int expectedFloatCount)
        {
            byte[] bytes = ReadCompressedBlock(_filePath, _payloadStart, block);
            int expectedBytes = checked(expectedFloatCount * sizeof(float));
            if (bytes.Length != expectedBytes) throw new InvalidDataException("Compressed float block has an unexpected size.");

            var values = new float[expectedFloatCount];
            Buffer.BlockCopy(bytes, 0, values, 0, expectedBytes);
            return values;
        }
    }

    /// <summary>
    /// Read handle for a wind recording. Like the stormwater handle, it reopens the file per block
    /// and validates each decompressed size against the metadata.
    /// </summary>
    public sealed class WindSurfaceRecording
    {
        private readonly string _filePath;
        private readonly RecordingMetadata _metadata;
        private readonly long _payloadStart;

        internal WindSurfaceRecording(string filePath, RecordingMetadata metadata, long payloadStart)
        {
            _filePath = filePath;
            _metadata = metadata;
            _payloadStart = payloadStart;
        }

        public int FrameCount => _metadata.FrameCount;
        public int GridWidth => _metadata.GridWidth;
        public int GridHeight => _metadata.GridHeight;
        /// <summary>
        /// Counts only surfaces that were stored, which can be fewer than were passed to the save.
        /// </summary>
        public int SurfaceCount => _metadata.WindSurfaces?.Count ?? 0;
        public bool HasProbeMask => _metadata.WindProbeMaskBlock != null;
        public bool HasProbeAreas => _metadata.WindProbeAreaBlock != null;

        /// <summary>
        /// Each per-frame accessor goes through GetFrame, so an invalid index throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public ulong GetIteration(int index) => GetFrame(index).Iteration;
        public double GetCaptureTimeSeconds(int index) => GetFrame(index).CaptureTimeSeconds;
        public long GetPlaybackFrameIndex(int index) => GetFrame(index).PlaybackFrameIndex;
        public double GetFrameTimeSeconds(int index) => GetFrame(index).TimeSeconds;
        public string GetFieldKind(int index) => GetFrame(index).FieldKind;
        public int GetWidth(int index) => GetFrame(index).Width;
        public int GetHeight(int index) => GetFrame(index).Height;

        /// <summary>
        /// Returns a new array sized from that frame's own Width and Height.
        /// </summary>
        public float[] ReadFrameValues(int index)
        {
            var frame = GetFrame(index);
            // Checked, so corrupt dimensions throw OverflowException instead of wrapping.
            int cellCount = checked(frame.Width * frame.Height);
            byte[] bytes = ReadCompressedBlock(_filePath, _payloadStart, frame.Block);
            int expectedBytes = checked(cellCount * sizeof(float));
            if (bytes.Length != expectedBytes) throw new InvalidDataException("Wind frame block has an unexpected size.");

            var values = new float[cellCount];
            Buffer.BlockCopy(bytes, 0, values, 0, expectedBytes);
            return values;
        }

        /// <summary>
        /// Returns an empty array when no mask was stored, otherwise one flag per atlas cell.
        /// </summary>
        public bool[] ReadProbeMask()
        {
            if (_metadata.WindProbeMaskBlock == null) return Array.Empty<bool>();
            int cellCount = checked(GridWidth * GridHeight);
            byte[] bytes = ReadCompressedBlock(_filePath, _payloadStart, _metadata.WindProbeMaskBlock);
            if (bytes.Length != cellCount) throw new InvalidDataException("Wind probe mask block has an unexpected size.");

            var mask = new bool[cellCount];
            // Any nonzero byte counts as true. The save writes only 0 or 1.
            for (int i = 0; i < cellCount; i++) mask[i] = bytes[i] != 0;
            return mask;
        }

        /// <summary>
        /// Returns an empty array when no areas were stored, otherwise one float per atlas cell.
        /// </summary>
        public float[] ReadProbeAreas()
        {
            if (_metadata.WindProbeAreaBlock == null) return Array.Empty<float>();
            int cellCount = checked(GridWidth * GridHeight);
            byte[] bytes = ReadCompressedBlock(_filePath, _payloadStart, _metadata.WindProbeAreaBlock);
            int expectedBytes = checked(cellCount * sizeof(float));
            if (bytes.Length != expectedBytes) throw new InvalidDataException("Wind probe area block has an unexpected size.");

            var areas = new float[cellCount];
            Buffer.BlockCopy(bytes, 0, areas, 0, expectedBytes);
            return areas;
        }

        /// <summary>
        /// Decompresses and rebuilds the display mesh on every call, so callers that need it
        /// repeatedly should keep the result.
        /// </summary>
        public WindSurfaceData ReadSurface(int index)
        {
            if (_metadata.WindSurfaces == null || index < 0 || index >= _metadata.WindSurfaces.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            var metadata = _metadata.WindSurfaces[index];
            var meshBytes = ReadCompressedBlock(_filePath, _payloadStart, metadata.MeshBlock);
            var displayMesh = SimulationRecordingFiles.DeserializeMesh(meshBytes);
            return new WindSurfaceData(
                metadata.Id,
                metadata.GridWidth,
                metadata.GridHeight,
                metadata.AtlasX,
                metadata.AtlasY,
                metadata.ProbeAreaSqM,
                ToBoundingBox(metadata.LocalUvBoundingBox),
                ToTransform(metadata.AnalysisTransform),
                ToBoundingBox(metadata.BaseWorldBoundingBox),
                ToBoundingBox(metadata.WorldBoundingBox),
                displayMesh);
        }

        /// <summary>
        /// Central bounds check for all frame accessors.
        /// </summary>
        private WindFrameMetadata GetFrame(int index)
        {
            if (index < 0 || index >= _metadata.WindFrames.Count) throw new ArgumentOutOfRangeException(nameof(index));
            return _metadata.WindFrames[index];
        }
    }
}
