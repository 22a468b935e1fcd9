/*
 * Immutable text pairing a paragraph with bullet lines for a section's key statistics.
 */
namespace syrarix.Exporters.Report;

internal readonly record struct SectionKeyStatisticsContent(
    string Paragraph,
    string[] Bullets);
