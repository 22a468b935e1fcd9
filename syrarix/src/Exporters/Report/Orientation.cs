/*
 * Page orientation choice, with Landscape as zero and Portrait as one.
 */
namespace syrarix.Exporters.Report
{
    public enum Orientation
    {
        Landscape = 0,
        Portrait = 1,
    }
}
