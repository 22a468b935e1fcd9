namespace syrarix.UI;

/// <summary>
/// Discriminates the two card-body modes used by the tutorial engine.
/// </summary>
internal enum TutorialStepBody
{
    /// <summary>
    /// Only two body modes exist, so code handling one mode treats the other as Tooltip.
    /// </summary>
    Summary,

    Tooltip
}
