/*
 * Holds a report entitlement; it has credits only with remaining reports and a non-empty pool id.
 */
using System.Diagnostics.CodeAnalysis;

using System.Text.Json;

namespace syrarix.License;



internal sealed record ReportAccess(bool Entitled, string? PoolId, string? PoolScope, int RemainingReports)

{

    internal bool HasCredits => RemainingReports > 0 && !string.IsNullOrEmpty(PoolId);

}
