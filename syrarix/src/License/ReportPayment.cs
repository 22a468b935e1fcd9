/*
 * Talks to a report-billing service so that a project can export one report. ChargeAsync drives
 * the flow: CheckAccessAsync asks for entitlement and any usable credit pool, RedeemAsync spends a
 * pool credit and then checks entitlement again, and PurchaseAsync opens a checkout page and polls
 * until entitlement appears or a deadline passes. Every request goes through the injected send
 * delegate, and all timing comes from the injected TimeProvider.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Data;

namespace syrarix.License;

// Project identity used to redeem one report-export credit once.
internal sealed record ReportProject(string Id, string Name, double Latitude, double Longitude)
{
    /// <summary>
    /// Anonymous object sent as the request body for the entitlement and checkout calls; the redeem
    /// call builds its own body with poolId added.
    /// </summary>
    internal object Body => new { Id, Name, Latitude, Longitude };
}

internal sealed class ReportPaymentClient
{
    /// <summary>
    /// Takes an HTTP method, an endpoint name, a request body and a cancellation token, and returns
    /// the parsed JSON response.
    /// </summary>
    private readonly Func<HttpMethod, string, object?, CancellationToken, Task<JsonElement>> _send;
    /// <summary>
    /// Used for both the purchase deadline and the delay between polls, so a substitute
    /// TimeProvider controls the whole wait.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly TimeSpan _pollInterval;

    internal ReportPaymentClient(
        Func<HttpMethod, string, object?, CancellationToken, Task<JsonElement>> send,
        TimeProvider? clock = null,
        TimeSpan? pollInterval = null)
    {
        _send = send;
        _clock = clock ?? TimeProvider.System;
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(3);
    }

    internal async Task<bool> IsEntitledAsync(ReportProject project, CancellationToken ct)
        => (await CheckAccessAsync(project, ct).ConfigureAwait(false)).Entitled;

    internal async Task<ReportAccess> CheckAccessAsync(ReportProject project, CancellationToken ct)
    {
        var response = await _send(HttpMethod.Post, "entitlement", project.Body, ct).ConfigureAwait(false);
        // Only a JSON true counts; a string "true" or a missing field means the project is not
        // entitled.
        var entitled = response.TryGetProperty("entitled", out var entitledValue)
            && entitledValue.ValueKind == JsonValueKind.True;
        if (response.TryGetProperty("pool", out var pool)
            && pool.ValueKind == JsonValueKind.Object
            && pool.TryGetProperty("remaining_reports", out var remainingValue)
            && remainingValue.ValueKind == JsonValueKind.Number
            && remainingValue.TryGetInt32(out var remaining)
            && remaining > 0)
        {
            var poolId = Text(pool, "pool_id");
            // Text returns an empty string, not null, for a missing field. A pool with 3 remaining
            // reports, a 15-character id and the scope personal yields credits. A remaining count
            // of 0, an id of any other length or any other scope falls through to the empty
            // result.
            if (poolId is not null && poolId.Length == 15 && Text(pool, "pool_scope") is "personal" or "organization")
                return new(entitled, poolId, Text(pool, "pool_scope")!, remaining);
        }

        return new(entitled, "", "", 0);
    }

    internal async Task RedeemAsync(ReportProject project, ReportAccess access, CancellationToken ct)
    {
        // Callers must pass the result of CheckAccessAsync for the same project.
        if (!access.HasCredits)
            throw new InvalidOperationException("No report credits are available. Start the export again.");

        var response = await _send(HttpMethod.Post, "redeem",
            new
            {
                id = project.Id,
                name = project.Name,
                latitude = project.Latitude,
                longitude = project.Longitude,
                poolId = access.PoolId,
            },
            ct).ConfigureAwait(false);
        // The charge counts only when the service reports paid and a fresh entitlement check
        // agrees; if either test fails, an exception is thrown.
        if (Text(response, "status") != "paid" || !await IsEntitledAsync(project, ct).ConfigureAwait(false))
            throw new InvalidOperationException("The report credit could not be confirmed. Start the export again to check this location.");
    }

    /// <summary>
    /// Requires https on its default port, no user info and a host equal to one of three exact
    /// names. A subdomain outside the list fails, and so does an explicit port such as 8443.
    /// </summary>
    internal static bool TryCheckoutUri(string? value, out Uri? uri)
        => Uri.TryCreate(value, UriKind.Absolute, out uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && uri.IsDefaultPort
            && string.IsNullOrEmpty(uri.UserInfo)
            && (uri.Host == "creem.io" || uri.Host == "www.creem.io" || uri.Host == "checkout.creem.io");

    /// <summary>How long a purchase waits for the payment to show up as an entitlement.</summary>
    private static readonly TimeSpan PurchaseTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Charges the project one report: nothing when it is already entitled, a stored credit when
    /// the pool has one, otherwise a purchase in the browser.
    /// </summary>
    internal async Task ChargeAsync(ReportProject project, Action<string> status, CancellationToken ct)
    {
        var access = await CheckAccessAsync(project, ct).ConfigureAwait(false);
        // The checks run in order of cost: existing entitlement first, then a stored credit, then
        // a new purchase.
        if (access.Entitled) return;
        if (access.HasCredits)
        {
            await RedeemAsync(project, access, ct).ConfigureAwait(false);
            return;
        }
        // Shell execute hands the URL to the system's default handler, normally the browser.
        await PurchaseAsync(project,
            uri => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }),
            status, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the checkout the service names for the project and polls the entitlement until the
    /// payment shows up; a payment that does not show up in time ends in a TimeoutException.
    /// </summary>
    internal async Task PurchaseAsync(ReportProject project, Action<Uri> openCheckout, Action<string> status, CancellationToken ct)
    {
        var response = await _send(HttpMethod.Post, "checkout", project.Body, ct).ConfigureAwait(false);
        if (!TryCheckoutUri(Text(response, "url"), out var checkout))
            throw new InvalidOperationException("The payment page could not be opened. Start the export again.");
        openCheckout(checkout!);
        status?.Invoke("Waiting for the payment to be confirmed");
        // The deadline starts after the page opens. Entitlement is checked before the deadline, so
        // a payment seen on the last poll still succeeds. With the default 3-second interval, that
        // allows up to about 300 polls in 15 minutes.
        var deadline = _clock.GetUtcNow() + PurchaseTimeout;
        while (!await IsEntitledAsync(project, ct).ConfigureAwait(false))
        {
            if (_clock.GetUtcNow() >= deadline)
                throw new TimeoutException("The payment was not confirmed in time. Start the export again to check this location.");
            // Cancelling ct ends the wait here with an OperationCanceledException.
            await Task.Delay(_pollInterval, _clock, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A value that is not a string also reads as empty, so comparisons against fixed strings such
    /// as paid fail.
    /// </summary>
    private static string? Text(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : "";
}
