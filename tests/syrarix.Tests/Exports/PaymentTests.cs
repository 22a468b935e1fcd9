using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using syrarix.License;
using syrarix.Tests.Core;

namespace syrarix.Tests.Exports;

/// <summary>
/// The report payment against a payment service that answers unpaid: the project is not
/// entitled, holds no credit, and a purchase never confirms, so no charged report is made.
/// </summary>
public class PaymentTests
{
    private sealed class RunningClock : TimeProvider
    {
        private DateTimeOffset _now = DateTimeOffset.UnixEpoch;
        // Every look at the clock is a minute later, so the purchase deadline comes after a few polls.
        public override DateTimeOffset GetUtcNow() => _now = _now.AddMinutes(1);
    }

    private static (int, string, byte[]) Json(string json) => (200, "application/json", Encoding.UTF8.GetBytes(json));

    [Fact]
    public async Task An_unpaid_project_is_not_entitled_and_its_purchase_times_out()
    {
        using var service = new LoopbackServer((request, _) => request.Url!.AbsolutePath switch
        {
            "/report-payment/entitlement" => Json("{\"entitled\":false,\"pool\":null}"),
            "/report-payment/checkout" => Json("{\"url\":\"https://checkout.creem.io/pay/1\"}"),
            _ => (404, "text/plain", Array.Empty<byte>()),
        });
        using var http = new HttpClient { BaseAddress = new Uri(service.Address + "/report-payment/") };
        var client = new ReportPaymentClient(async (method, path, body, ct) =>
        {
            using var response = await http.SendAsync(new HttpRequestMessage(method, path) { Content = JsonContent.Create(body) }, ct);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct);
        }, new RunningClock(), TimeSpan.Zero);
        var project = new ReportProject("p-1", "Site", 47.4, 8.5);

        var access = await client.CheckAccessAsync(project, CancellationToken.None);
        Assert.False(access.Entitled);
        Assert.False(access.HasCredits);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.RedeemAsync(project, access, CancellationToken.None));

        var opened = new List<Uri>();
        await Assert.ThrowsAsync<TimeoutException>(() => client.PurchaseAsync(project, opened.Add, _ => { }, CancellationToken.None));
        Assert.Equal("checkout.creem.io", Assert.Single(opened).Host);
        Assert.DoesNotContain(service.Requests, r => r.PathAndQuery.EndsWith("/redeem"));
    }
}
