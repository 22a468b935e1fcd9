using System.Drawing;
using System.Globalization;
using syrarix.Exporters.Report;

namespace syrarix.Tests.Exports;

/// <summary>The report's page rules: paper sizes and the page grid, number formats, chapter selection.</summary>
public class ReportLayoutTests
{
    [Theory]
    [InlineData(PaperSize.A4, Orientation.Landscape, 297, 210)]
    [InlineData(PaperSize.A4, Orientation.Portrait, 210, 297)]
    [InlineData(PaperSize.A3, Orientation.Landscape, 420, 297)]
    public void Paper_sizes_turn_with_the_orientation(PaperSize paper, Orientation orientation, int width, int height)
    {
        Assert.Equal(new Size(width, height), PaperSizeHelper.GetSizeMM(paper, orientation));
    }

    [Fact]
    public void Pages_print_at_300_dpi_and_lie_on_a_near_square_grid()
    {
        var a4 = PaperSizeHelper.GetSizeMM(PaperSize.A4, Orientation.Landscape);
        Assert.Equal(new Size(3508, 2480), PaperSizeHelper.GetDpiSizePixels(a4));

        // 5 pages take 3 columns and 2 rows; the layout holds the whole grid.
        var layout = PaperSizeHelper.GetLayoutSize(5, a4, out var grid);
        Assert.Equal((2, 3), grid);
        Assert.Equal(new Size(3 * 297, 2 * 210), layout);
        Assert.Throws<ArgumentException>(() => PaperSizeHelper.GetLayoutSize(0, a4, out _));
    }

    [Fact]
    public void Labels_read_ranges_in_words_and_decimals_in_the_users_culture()
    {
        Assert.Equal("2 to 4 m/s", ReportNumberFormat.StatisticLabel("2 – 4 m/s"));
        var saved = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            Assert.Equal("0,5 – 1,25 m", ReportNumberFormat.GradientLabel("0.5 – 1.25 m"));
            // Numbers without a decimal part, and version-like runs, are left alone.
            Assert.Equal("10 h, 1.2.3", ReportNumberFormat.GradientLabel("10 h, 1.2.3"));
        }
        finally { CultureInfo.CurrentCulture = saved; }
    }
}
