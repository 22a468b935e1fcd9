using System.Collections.Generic;
using syrarix.Data;

namespace syrarix.Exporters
{
	public static partial class ExportAnalysisDialog
	{
		// "Skip all" / "Select all" on the Site info tab: switches the EPW file and every data file.
		static void SetAllSiteInfoSelections(BooleanBinding epwExportBinding,
			List<(SiteInfoChartKind kind, BooleanBinding binding)> chartBindings, bool active)
		{
			// The EPW toggle is not in the chart list, so it is set separately.
			epwExportBinding.Active = active;
			foreach (var (_, binding) in chartBindings)
				binding.Active = active;
		}
	}
}
