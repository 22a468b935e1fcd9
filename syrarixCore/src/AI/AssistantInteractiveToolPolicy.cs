/*
 * Decides which assistant tools hand control to the user in the viewport, and supplies the wording
 * shown around such a step. Every public method first runs the name through Normalize, which
 * reuses the broker's prefix stripping and then lowercases, so all matching is ordinal on
 * lowercase text. IsInteractiveViewportTool builds on the suffix test in
 * UsesViewportObjectSelection. BuildCompletionInstruction in turn uses IsInteractiveViewportTool
 * to pick its message, while BuildUserPrompt classifies by substrings on its own.
 */
#nullable enable

namespace syrarix.Core.AI;

public static class AssistantInteractiveToolPolicy
{
    /// <summary>
    /// A null, blank or unknown name normalizes to an empty or non-matching string and returns
    /// false. wind_setdomain is the only interactive tool matched by its whole name rather than by
    /// a suffix.
    /// </summary>
    public static bool IsInteractiveViewportTool(string? toolName)
    {
        var normalizedTool = Normalize(toolName);
        return UsesViewportObjectSelection(normalizedTool)
            || normalizedTool.Equals("wind_setdomain", StringComparison.Ordinal);
    }

    public static bool UsesViewportObjectSelection(string? toolName)
    {
        var normalizedTool = Normalize(toolName);
        // Fifteen suffixes, each starting with an underscore, so a module prefix is required.
        // "Sunlight_AddFocusObjects" becomes "sunlight_addfocusobjects" and matches, but a bare
        // "addfocusobjects" does not.
        return normalizedTool.EndsWith("_selectanalysisobjects", StringComparison.Ordinal)
               || normalizedTool.EndsWith("_addanalysisobjects", StringComparison.Ordinal)
               || normalizedTool.EndsWith("_removeanalysisobjects", StringComparison.Ordinal)
               || normalizedTool.EndsWith("_selectcontextobjects", StringComparison.Ordinal)
               || normalizedTool.EndsWith("_addcontextobjects", StringComparison.Ordinal)
               || normalizedTool.EndsWith("_removecontextobjects", StringComparison.Ordinal)
               || normalizedTool.EndsWith("_setselectedobjects", StringComparison.Ordinal)
               || normalizedTool.EndsWith("_addselectedobjects", StringComparison.Ordinal)
               || normalizedTool.EndsWith("_removeselectedobjects", StringComparison.Ordinal)
               || normalizedTool.EndsWith("_setfocusobjects", StringComparison.Ordinal)
               || normalizedTool.EndsWith("_addfocusobjects", StringComparison.Ordinal)
               || normalizedTool.EndsWith("_removefocusobjects", StringComparison.Ordinal)
               || normalizedTool.EndsWith("_selectemitterobjects", StringComparison.Ordinal)
               || normalizedTool.EndsWith("_addemitterobjects", StringComparison.Ordinal)
               || normalizedTool.EndsWith("_removeemitterobjects", StringComparison.Ordinal);
    }

    public static string BuildUserPrompt(string? toolName)
    {
        var normalizedTool = Normalize(toolName);
        // Categories are tested in a fixed order, and inside each one remove comes before add,
        // using plain substring checks over the whole normalized name. A name therefore need not
        // pass UsesViewportObjectSelection to get a specific message, and the first category that
        // matches decides the message.
        if (normalizedTool.Contains("analysisobjects", StringComparison.Ordinal))
        {
            if (normalizedTool.Contains("remove", StringComparison.Ordinal))
            {
                return "Go ahead and select the analysis surfaces you want to remove in the viewport, then press Enter to confirm.";
            }

            if (normalizedTool.Contains("add", StringComparison.Ordinal))
            {
                return "Go ahead and select the additional analysis surfaces in the viewport, then press Enter to confirm.";
            }

            return "Go ahead and select the analysis surfaces in the viewport, then press Enter to confirm.";
        }

        if (normalizedTool.Contains("contextobjects", StringComparison.Ordinal))
        {
            if (normalizedTool.Contains("remove", StringComparison.Ordinal))
            {
                return "Go ahead and select the context geometry you want to remove in the viewport, then press Enter to confirm.";
            }

            if (normalizedTool.Contains("add", StringComparison.Ordinal))
            {
                return "Go ahead and select the additional context geometry in the viewport, then press Enter to confirm.";
            }

            return "Go ahead and select the context geometry in the viewport, then press Enter to confirm.";
        }

        // Selected objects and focus objects share one wording; both are called focus objects to
        // the user.
        if (normalizedTool.Contains("selectedobjects", StringComparison.Ordinal) ||
            normalizedTool.Contains("focusobjects", StringComparison.Ordinal))
        {
            if (normalizedTool.Contains("remove", StringComparison.Ordinal))
            {
                return "Go ahead and select the focus objects you want to remove in the viewport, then press Enter to confirm.";
            }

            if (normalizedTool.Contains("add", StringComparison.Ordinal))
            {
                return "Go ahead and select the additional focus objects in the viewport, then press Enter to confirm.";
            }

            return "Go ahead and select the focus objects in the viewport, then press Enter to confirm.";
        }

        // Emitter names have no separate add message, so "x_addemitterobjects" falls through to
        // the singular select text below.
        if (normalizedTool.Contains("emitter", StringComparison.Ordinal))
        {
            if (normalizedTool.Contains("remove", StringComparison.Ordinal))
            {
                return "Go ahead and select the emitter curves you want to remove in the viewport, then press Enter to confirm.";
            }

            return "Go ahead and select the emitter curve in the viewport, then press Enter to confirm.";
        }

        if (normalizedTool.Equals("wind_setdomain", StringComparison.Ordinal))
        {
            return "Go ahead and set the analysis domain in the viewport, then press Enter to confirm.";
        }

        // Reached by any other name, including an empty one.
        return "Go ahead and select the geometry in the viewport, then press Enter to confirm.";
    }

    /// <summary>
    /// The two messages differ only in their first sentence. Both tell the model to treat the
    /// result as an observation and to keep tool names from the user.
    /// </summary>
    public static string BuildCompletionInstruction(string? toolName)
    {
        if (IsInteractiveViewportTool(toolName))
        {
            return "The interactive viewport step has completed. Treat the result as an observation, run any read-only validation tools you need, then answer the user without exposing internal tool names.";
        }

        return "The tool has completed. Treat the result as an observation, run any read-only validation tools you need, then answer the user without exposing internal tool names.";
    }

    /// <summary>
    /// Lowercasing after the broker's normalization makes "Wind:Wind_SetDomain" compare as
    /// "wind_setdomain".
    /// </summary>
    private static string Normalize(string? toolName) =>
        AssistantKnowledgeBroker.NormalizeToolName(toolName).ToLowerInvariant();
}
