/*
 * Two banner positions, with Top as zero and Bottom as one.
 */
namespace syrarix.Exporters
{
    internal enum ReportTierBannerPlacement
    {
        Top = 0,
        Bottom = 1,
    }
}
