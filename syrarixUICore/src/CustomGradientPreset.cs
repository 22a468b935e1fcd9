/*
 * Immutable record for a stored gradient preset; Category defaults to Custom unless set.
 */
using syrarix.Data;

namespace syrarix.UI.Core;

public sealed record CustomGradientPreset(Guid Id, string Name, List<GradientStop> Stops, bool Stepped)
{
	public string Category { get; init; } = "Custom";
}
