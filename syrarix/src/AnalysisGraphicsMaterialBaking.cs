/*
 * Defines immutable records that tie a mesh to a pixel buffer stored at four bytes per pixel,
 * along with a fixed table of analysis kinds and their command and display names. Callers can use
 * the IsValid checks to skip entries whose mesh or buffer is unusable. The table lookups fall back
 * to the Active entry for any kind the table does not list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Numerics;
using System.Reactive.Subjects;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.ChangeQueue;
using System.Runtime.InteropServices;
using SkiaSharp;
using syrarix.UI.Core;

namespace syrarix {
  internal sealed class AnalysisBakeTexture {
    internal AnalysisBakeTexture(Guid id, byte[] pixels, int width, int height, AnalysisBakePixelOrder pixelOrder) {
      // An empty id is replaced by a fresh one, so Id is never Guid.Empty and textures built
      // without an id stay distinct.
      Id = id == Guid.Empty ? Guid.NewGuid() : id;
      // A null buffer becomes an empty array, which keeps Pixels non-null and makes IsValid false
      // for any positive size.
      Pixels = pixels ?? Array.Empty<byte>();
      Width = width;
      Height = height;
      PixelOrder = pixelOrder;
    }

    internal Guid Id { get; }
    internal byte[] Pixels { get; }
    internal int Width { get; }
    internal int Height { get; }
    internal AnalysisBakePixelOrder PixelOrder { get; }
    /// <summary>
    /// Four bytes per pixel are required and extra bytes are allowed, so a 2 by 3 texture needs at
    /// least 24 bytes.
    /// </summary>
    internal bool IsValid => Width > 0 && Height > 0 && Pixels.Length >= Width * Height * 4;
  }

  internal sealed class AnalysisBakeItem {
    internal AnalysisBakeItem(Guid sourceId, Mesh mesh, AnalysisBakeTexture texture, string name = null) {
      SourceId = sourceId;
      Mesh = mesh;
      Texture = texture;
      Name = name;
    }

    internal Guid SourceId { get; }
    internal Mesh Mesh { get; }
    internal AnalysisBakeTexture Texture { get; }
    internal string Name { get; }
    /// <summary>
    /// Texture?.IsValid == true treats a missing texture as invalid instead of throwing.
    /// </summary>
    internal bool IsValid => Mesh != null && Mesh.IsValid && Texture?.IsValid == true;
  }

  internal readonly struct AnalysisBakeTargetOption {
    internal AnalysisBakeTargetOption(AnalysisBakeTargetKind kind, string commandName, string displayName) {
      Kind = kind;
      CommandName = commandName;
      DisplayName = displayName;
    }

    internal AnalysisBakeTargetKind Kind { get; }
    internal string CommandName { get; }
    internal string DisplayName { get; }
  }

  internal static class AnalysisBakeTargets {
    /// <summary>
    /// The order of this table is the order exposed by All, and its first entry is the fallback
    /// used by GetDisplayName.
    /// </summary>
    private static readonly AnalysisBakeTargetOption[] Options = {
      new AnalysisBakeTargetOption(AnalysisBakeTargetKind.Active, "Active", "Active analysis"),
      new AnalysisBakeTargetOption(AnalysisBakeTargetKind.SunHours, "SunHours", "Sun hours"),
      new AnalysisBakeTargetOption(AnalysisBakeTargetKind.Energy, "Energy", "Energy"),
      new AnalysisBakeTargetOption(AnalysisBakeTargetKind.ShadowsSingle, "ShadowsSingle", "Shadows single"),
      new AnalysisBakeTargetOption(AnalysisBakeTargetKind.ShadowsMultiple, "ShadowsMultiple", "Shadows multiple"),
      new AnalysisBakeTargetOption(AnalysisBakeTargetKind.Daylight, "Daylight", "Daylight"),
      new AnalysisBakeTargetOption(AnalysisBakeTargetKind.WindDirection, "WindDirection", "Wind direction"),
      new AnalysisBakeTargetOption(AnalysisBakeTargetKind.WindSpeedup, "WindSpeedup", "Wind speedup"),
      new AnalysisBakeTargetOption(AnalysisBakeTargetKind.WindComfort, "WindComfort", "Wind comfort"),
      new AnalysisBakeTargetOption(AnalysisBakeTargetKind.Microclimate, "Microclimate", "Microclimate"),
      new AnalysisBakeTargetOption(AnalysisBakeTargetKind.Earthworks, "Earthworks", "Earthworks"),
      new AnalysisBakeTargetOption(AnalysisBakeTargetKind.StormwaterDepth, "StormwaterDepth", "Stormwater depth"),
      new AnalysisBakeTargetOption(AnalysisBakeTargetKind.StormwaterVelocity, "StormwaterVelocity", "Stormwater velocity"),
      new AnalysisBakeTargetOption(AnalysisBakeTargetKind.Views, "Views", "Views")
    };

    internal static IReadOnlyList<AnalysisBakeTargetOption> All => Options;

    internal static string GetDisplayName(AnalysisBakeTargetKind kind) {
      foreach (AnalysisBakeTargetOption option in Options) {
        if (option.Kind == kind) return option.DisplayName;
      }

      // A kind with no entry gets the first entry's display name, Active analysis.
      return Options[0].DisplayName;
    }

    internal static AnalysisBakeTargetKind Normalize(AnalysisBakeTargetKind kind) {
      foreach (AnalysisBakeTargetOption option in Options) {
        if (option.Kind == kind) return kind;
      }

      // Any kind with no table entry, such as an undefined integer cast to the enum, is mapped to
      // Active.
      return AnalysisBakeTargetKind.Active;
    }
  }
}
