using System.Drawing;
using syrarix.Data;
using syrarix.UI.Core;

namespace syrarix.UI;

/// <summary>One tour screen.</summary>
internal sealed class TutorialStep(string module, string id)
{
    public string Module { get; } = module;
    public string Id { get; } = id;
    public TutorialStepBody Body { get; init; }
    public string Title => TutorialContent.GetTitle(Module, Id);
    public string Text => TutorialContent.GetBody(Module, Id, Body);
    /// <summary>Section header texts the step points at.</summary>
    public IReadOnlyList<string> HeaderTexts { get; init; } = System.Array.Empty<string>();
    /// <summary>Documentation ids of the controls the step points at.</summary>
    public IReadOnlyList<string> TargetDocumentationIds { get; init; } = System.Array.Empty<string>();
}

/// <summary>
/// One label card: its title and body, the rect it points at, and its place
/// in the entry cascade.
/// </summary>
public sealed record TutorialAnnotation(string Title, string Body, RectangleF AnchorRect, int Index);

/// <summary>
/// Shared tour state: annotations published by whichever panel currently
/// hosts the tour, read by TutorialAnnotationsPanel.
/// </summary>
public static class TutorialTourState
{
    /// <summary>Maps an annotation's anchor point to where its arrow lands
    /// in the annotations panel. A null result skips that card; a null
    /// mapping means no cards are laid out.</summary>
    public static Func<PointF, PointF?>? PanelToTourSpace { get; set; }

    /// <summary>
    /// The visible rect the cards and the Got it button are laid out in.
    /// Null means the annotations panel's own bounds.
    /// </summary>
    public static Func<RectangleF?>? TourViewportRect { get; set; }

    public static int Version { get; private set; }
    public static int ReplayToken { get; private set; }
    public static IReadOnlyList<TutorialAnnotation> Annotations => _annotations;
    private static IReadOnlyList<TutorialAnnotation> _annotations = [];

    public static void RequestReplay()
    {
        // Like Version, only the change in this value matters. Each call restarts the entry
        // animation in a shown annotations panel.
        ReplayToken++;
    }

    public static void Publish(IReadOnlyList<TutorialAnnotation> annotations)
    {
        // Only a real change bumps Version, so republishing the same labels every frame does not
        // make the panel redraw each time.
        if (AreEquivalent(_annotations, annotations))
        {
            return;
        }

        _annotations = annotations;
        // Readers compare Version with the value they last saw. It only goes up, and an equal
        // value means the annotations have not changed.
        Version++;
    }

    // Annotations with the same titles whose anchors moved less than half a
    // pixel count as unchanged, so the version is not bumped.
    private static bool AreEquivalent(IReadOnlyList<TutorialAnnotation> a, IReadOnlyList<TutorialAnnotation> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        for (int i = 0; i < a.Count; i++)
        {
            // Titles are compared exactly and Body is not compared, so two steps with the same
            // title and nearly the same anchors count as equal.
            if (!string.Equals(a[i].Title, b[i].Title, StringComparison.Ordinal))
                return false;
            var ra = a[i].AnchorRect;
            var rb = b[i].AnchorRect;
            // Each edge is checked on its own against the 0.5 px limit. For example, an X move of
            // 0.4 with a Width change of 0.6 still counts as a change.
            if (MathF.Abs(ra.X - rb.X) > 0.5f
                || MathF.Abs(ra.Y - rb.Y) > 0.5f
                || MathF.Abs(ra.Width - rb.Width) > 0.5f
                || MathF.Abs(ra.Height - rb.Height) > 0.5f)
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>
/// Tour steps and helpers to find their targets; step prose resolves
/// through DocumentationCatalog so tutorial copy has exactly one source.
/// </summary>
internal static class TutorialContent
{
    public const float HolePadding = 4f;

    // Steps for the analysis modules and for the Start page.
    static readonly IReadOnlyList<TutorialStep> AnalysisSteps =
    [
        new TutorialStep("tutorial", "tutorial.workflow.select-geometry") { HeaderTexts = [Strings.Geometry_Label, "Site"] },
        new TutorialStep("tutorial", "tutorial.workflow.adjust-parameters") { HeaderTexts = [Strings.DateTime_Label, Strings.Settings_Label, Strings.Wind_Label, "Simulation", "Playback"] },
        new TutorialStep("tutorial", "tutorial.workflow.appearance") { HeaderTexts = [Strings.Appearance_Label] },
    ];

    static readonly IReadOnlyList<TutorialStep> StartSteps =
    [
        new TutorialStep("start", "start.location.search")
        {
            Body = TutorialStepBody.Tooltip,
            HeaderTexts = ["Site"],
        },
        new TutorialStep("tutorial", "tutorial.start.imports") { HeaderTexts = ["Context"] },
        new TutorialStep("start", "start.actions.set-up-project") { Body = TutorialStepBody.Tooltip, TargetDocumentationIds = ["start.actions.set-up-project"] },
    ];

    public static IReadOnlyList<TutorialStep> GetSteps(string moduleSlug)
    {
        // Any slug other than "start", in any letter case, including unknown ones, gets the
        // analysis steps.
        return string.Equals(moduleSlug, "start", StringComparison.OrdinalIgnoreCase)
            ? StartSteps
            : AnalysisSteps;
    }

    public static string GetTitle(string moduleSlug, string id, string fallback = "")
    {
        // An id missing from the catalog gives the fallback, which is empty by default.
        return DocumentationCatalog.TryGetEntry(moduleSlug, id, out var entry)
            ? entry.Title
            : fallback;
    }

    public static string GetBody(string moduleSlug, string id, TutorialStepBody body, string fallback = "")
    {
        if (!DocumentationCatalog.TryGetEntry(moduleSlug, id, out var entry))
        {
            return fallback;
        }

        // Tooltip steps fall back to Summary when the entry has no tooltip. Other steps always use
        // Summary.
        return body == TutorialStepBody.Tooltip
            ? entry.Tooltip ?? entry.Summary
            : entry.Summary;
    }

    /// <summary>
    /// Appends every visible Label in the tree set in the section-header font
    /// whose text is not blank. Buttons, segmented toggles, selection buttons
    /// and expanders are skipped together with their children.
    /// </summary>
    public static void CollectHeaderLabels(Control control, List<Label> result)
    {
        if (control == null || control.IsDisposed || !control.Visible)
        {
            return;
        }

        // These controls carry their own captions. Skipping their subtrees keeps those captions
        // from being taken as section headers.
        if (control is Button or SegmentedToggle or SelectionButton or Expander)
        {
            return;
        }

        if (control is Label label)
        {
            if (label.Font == LabelFont.HeaderLarge && !string.IsNullOrWhiteSpace(label.Text))
                result.Add(label);
            // Labels are treated as leaves, so no Label child is searched.
            return;
        }

        foreach (var child in control.Children)
        {
            CollectHeaderLabels(child, result);
        }
    }

    /// <summary>
    /// Appends every visible control in the tree whose DocumentationId equals
    /// id (case-insensitive), in tree order.
    /// </summary>
    public static void CollectByDocumentationId(Control control, string id, List<Control> result)
    {
        if (control == null || control.IsDisposed || !control.Visible)
        {
            return;
        }

        // A match does not stop the walk, so nested controls with the same id are all added,
        // parent before child.
        if (string.Equals(control.DocumentationId, id, StringComparison.OrdinalIgnoreCase))
        {
            result.Add(control);
        }

        foreach (var child in control.Children)
        {
            CollectByDocumentationId(child, id, result);
        }
    }

    public static RectangleF GetGlobalRect(Control control)
    {
        var topLeft = control.ToGlobal(PointF.Empty);
        // Only the position is converted to global space; the size is taken from local Bounds, so
        // any scaling along the way is not reflected.
        return new RectangleF(topLeft.X, topLeft.Y, control.Bounds.Width, control.Bounds.Height);
    }

    /// <summary>
    /// An empty rect is treated as "nothing yet", so an accumulator starting at RectangleF.Empty
    /// does not pull the union toward the origin.
    /// </summary>
    public static RectangleF Union(RectangleF a, RectangleF b) =>
        a.IsEmpty ? b : b.IsEmpty ? a : RectangleF.Union(a, b);
}
