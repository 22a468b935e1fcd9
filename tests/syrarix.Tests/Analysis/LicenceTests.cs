/*
 * Checks that features stay locked without a valid licence: a sunlight analysis started through
 * script commands on the shared AnalysisHost, a sign-in against a local LicenceServer, and direct
 * token validation. Tests that touch process-wide state, such as AuthService.ServerAddress or the
 * analysis chosen through StandInHost, put it back in finally blocks so that later tests in the
 * "Analysis" collection see the defaults.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using LicenceServer;
using Rhino.Runtime;
using syrarix.License;

namespace syrarix.Tests.Analysis;

/// <summary>
/// The licence stays in force: without a valid licence every analysis answers that its feature is
/// locked, and the licensing server's stand-in issues none.
/// </summary>
[Collection("Analysis")]
public sealed class LicenceTests
{
    /// <summary>
    /// Shared host of the "Analysis" collection, handed in by xUnit. Its managers and output are
    /// the same for every test in the collection, so each test undoes its changes.
    /// </summary>
    private readonly AnalysisHost _host;

    public LicenceTests(AnalysisHost host) => _host = host;

    [Fact]
    public void An_analysis_started_by_command_reports_its_feature_locked()
    {
        var sunlight = _host.Managers.SunlightManager;
        // Precondition: the feature must start inactive, or the locked message asserted below
        // would not be expected.
        Assert.False(sunlight.Feature.Active);
        // Reads and drops the output gathered so far, so the assertion below sees only text from
        // these commands.
        _host.TakeOutput();
        try
        {
            StandInHost.RunScript("syrarixApiSetAnalysis Sunlight", false);
            StandInHost.RunScript($"syrarixApiAddAnalysisGeometry Sunlight Replace {_host.Ground:D}", false);
            // Waits up to 60 000 ms. False would mean the analysis never became idle.
            Assert.True(sunlight.WaitForAnalysisIdle(60_000));

            Assert.Contains("Sunlight feature locked!", _host.TakeOutput());
            // A locked run leaves no LatentMap on the ground mesh; the `?.` also accepts a missing
            // mesh.
            Assert.Null(sunlight.GetAnalysisMesh(_host.Ground)?.LatentMap);
        }
        finally
        {
            // Switching the analysis off and clearing meshes returns the shared host to the state
            // other tests expect.
            StandInHost.RunScript("syrarixApiSetAnalysis None", false);
            sunlight.ClearAnalysisMeshes(false);
        }
    }

    [Fact]
    public async Task Signing_in_at_the_refusing_server_leaves_every_feature_locked()
    {
        var saved = AuthService.ServerAddress;
        using var server = new LicenceServer.LicenceServer(FreePort());
        AuthService.ServerAddress = new Uri(server.Address);
        try
        {
            var auth = new AuthService();
            var result = await auth.AuthAsync("designer@example.org");

            Assert.False(result.Success);
            Assert.False(auth.IsLoggedIn.Active);
            // Proves the request reached the server, so the failed result comes from the server's
            // answer and not from a failed connection.
            Assert.Contains("/auth/email", server.Requests);
            // Checks every manager the host holds, not only sunlight.
            Assert.All(_host.Managers.Collection, manager => Assert.False(manager.Feature.Active));
        }
        finally
        {
            // ServerAddress is static, so it must be restored even when an assertion throws.
            AuthService.ServerAddress = saved;
        }
    }

    /// <summary>
    /// Tokens of the licence's form that no maker key signed: unsigned, signed with junk, and a
    /// licence for every feature with a made-up signature.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("not-a-token")]
    [InlineData("eyJ9.AAAA")]
    [InlineData(null)]
    public void A_token_without_the_makers_signature_is_no_licence(string token)
    {
        // The null case is replaced with a well-formed payload that names this machine's
        // HardwareId and grants both features a far expiry, plus a fixed 64-byte signature part.
        // Only the signature is left to reject it.
        token ??= Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"{{\"license_id\":\"x\",\"license_type\":\"paid\",\"hardware_id\":\"{AuthService.HardwareId}\"," +
            "\"features\":{\"Sunlight\":\"2099-01-01\",\"Daylight\":\"2099-01-01\"},\"lease_expiry\":\"2099-01-01\"}"))
            + "." + Convert.ToBase64String(new byte[64]);

        // On failure the out licence must also be null, not a partly filled object.
        Assert.False(AuthService.ValidateAppToken(token, out var license));
        Assert.Null(license);
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose an unused loopback port; the listener is stopped so
        // LicenceServer can bind that port.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
