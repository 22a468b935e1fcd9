/*
 * Paper size choice, with A4 as zero and A3 as one.
 */
namespace syrarix.Exporters.Report
{
    public enum PaperSize
    {
        A4 = 0,
        A3 = 1,
    }
}
