/*
 * Bakes each requested analysis target into the Rhino document through
 * SyrarixBakeGeometry.BakeAnalysis and collects the distinct, non-blank layer paths that
 * successful bakes report. If at least one layer was produced, it shows a toast listing those
 * layers and logs how many targets failed. The toast groups layers by parent path, which is the
 * text before the last "::". Groups and leaves keep their first-seen order and are matched
 * ordinally, so matching is case-sensitive.
 */
using System;
using System.Collections.Generic;

namespace syrarix.Exporters
{
  internal static class BakeExporter
  {
    /// <summary>
    /// Returns Success once any target yields a layer path, even if other targets failed. Returns
    /// Failure for a null or empty list, or when no bake produced a usable path.
    /// </summary>
    public static Rhino.Commands.Result BakeSelectedAnalyses(
      Rhino.RhinoDoc doc,
      List<AnalysisBakeTargetKind> targets,
      bool addLegend = false,
      bool addStats = false
    )
    {
      if (targets == null || targets.Count == 0)
      {
        Rhino.RhinoApp.WriteLine("No bake targets selected.");
        return Rhino.Commands.Result.Failure;
      }

      var layerFullPaths = new List<string>();
      int failed = 0;

      foreach (AnalysisBakeTargetKind target in targets)
      {
        if (
          syrarix.Commands.SyrarixBakeGeometry.BakeAnalysis(
            doc,
            target,
            out string layerFullPath,
            addLegend,
            addStats
          ) == Rhino.Commands.Result.Success
        )
        {
          // Deduplicating here means two targets that bake onto the same layer appear once in the
          // toast and count once in its header.
          if (!string.IsNullOrWhiteSpace(layerFullPath) && !ContainsLayerPath(layerFullPaths, layerFullPath))
            layerFullPaths.Add(layerFullPath);
        }
        else
          failed++;
      }

      // A bake that reports Success with a blank path counts neither as failed nor as produced, so
      // this can return Failure while failed is still zero.
      if (layerFullPaths.Count == 0)
        return Rhino.Commands.Result.Failure;

      UI.ToastManager.Show(BuildBakeToastMessage(layerFullPaths), null, 5000);
      if (failed > 0)
        Rhino.RhinoApp.WriteLine($"Bake completed with {failed} failed target(s).");
      return Rhino.Commands.Result.Success;
    }

    private static string BuildBakeToastMessage(List<string> layerFullPaths)
    {
      var sb = new System.Text.StringBuilder();
      if (layerFullPaths.Count == 1)
      {
        sb.Append("Geometry saved to layer");
        sb.Append('\n');
        sb.Append(layerFullPaths[0]);
        return sb.ToString();
      }

      // With two or more paths, the header counts the distinct layers and each parent row is
      // followed by its leaves. For example, A::X and A::Y give the header with 2, then "A", "X"
      // and "Y".
      sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"Geometry saved to {layerFullPaths.Count} layers");
      var groups = GroupLayerPathsForToast(layerFullPaths);
      foreach ((string parentPath, List<string> leaves) in groups)
      {
        sb.Append('\n');
        sb.Append(parentPath);
        foreach (string leaf in leaves)
        {
          sb.Append('\n');
          sb.Append(leaf);
        }
      }

      return sb.ToString();
    }

    /// <summary>
    /// Groups baked analysis layer paths by their parent path (everything before the last "::").
    /// Multiple siblings (e.g. ANALYSIS::CurvatureGauss, ANALYSIS::CurvatureMean) share the same
    /// parent row; child leaf names are listed under that parent.
    /// </summary>
    private static List<(string parentPath, List<string> leaves)> GroupLayerPathsForToast(List<string> layerFullPaths)
    {
      var groups = new List<(string parentPath, List<string> leaves)>();
      if (layerFullPaths == null || layerFullPaths.Count == 0)
        return groups;

      foreach (string layerFullPath in layerFullPaths)
      {
        if (string.IsNullOrWhiteSpace(layerFullPath))
          continue;

        var (parentPath, leafName) = SplitLayerPath(layerFullPath);
        int existingIndex = FindToastGroupIndex(groups, parentPath);
        if (existingIndex < 0)
        {
          groups.Add((parentPath, new List<string> { leafName }));
          continue;
        }

        // The tuple is a copy, but its leaves list is the same instance, so Add updates the stored
        // group and the write-back only reassigns the same values.
        var existing = groups[existingIndex];
        if (!existing.leaves.Contains(leafName))
          existing.leaves.Add(leafName);
        groups[existingIndex] = existing;
      }

      return groups;
    }

    /// <summary>
    /// Splits a full layer path on the last "::" into (parentPath, leafName).
    /// If there is no "::", the parent equals the leaf (a single-level layer path).
    /// </summary>
    /// <remarks>"ANALYSIS::CurvatureGauss" → ("ANALYSIS", "CurvatureGauss")</remarks>
    private static (string parentPath, string leafName) SplitLayerPath(string layerFullPath)
    {
      int idx = layerFullPath.LastIndexOf("::", StringComparison.Ordinal);
      // A path without "::" forms its own group, so the toast shows the full name both as the
      // parent row and as the leaf row.
      if (idx < 0)
        return (layerFullPath, layerFullPath);

      string parentPath = layerFullPath[..idx];
      // Skips the two separator characters. For "A::B::C" the last separator gives ("A::B", "C").
      string leafName = layerFullPath[(idx + 2)..];
      return (parentPath, leafName);
    }

    private static int FindToastGroupIndex(List<(string parentPath, List<string> leaves)> groups, string parentPath)
    {
      for (int i = 0; i < groups.Count; i++)
      {
        if (string.Equals(groups[i].parentPath, parentPath, StringComparison.Ordinal))
          return i;
      }

      // Returns -1 when no group has this exact parent, which tells the caller to start a new
      // group.
      return -1;
    }

    private static bool ContainsLayerPath(List<string> layerFullPaths, string layerFullPath)
    {
      foreach (string item in layerFullPaths)
      {
        if (string.Equals(item, layerFullPath, StringComparison.Ordinal))
          return true;
      }

      return false;
    }
  }
}
