/*
 * Signs the user in with a licensing server over JSON requests, keeps the returned tokens in the
 * local store and derives sign-in state and feature access from the signed licence. AuthAsync
 * posts the email and either finishes at once or waits for AuthWithOTPAsync, which reuses the
 * email kept in _pendingEmail; the email, OTP and SSO paths all end in CompleteSignInAsync, which
 * validates the licence, stores it, applies it and rechecks the seat. ApplyLicense is the one
 * place that sets the bindings, Constants and the analyses' feature state; the constructor calls
 * it with the stored licence and Logout calls it with null. Later calls prove the account by
 * sending the stored JWT; PostAsync turns HTTP and transport failures into a failed Reply, and
 * RequireAsync turns a failed Reply into an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core.AI;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Telemetry;

namespace syrarix.License;

/// <summary>
/// Signs the user in with the licensing server, keeps the signed licence (the APP token) and
/// turns the analyses' features on or off after it. A licence counts only when its signature
/// verifies against the maker's licence key and it was issued to this device; the analyses'
/// features are set from nothing else. The server is reached at ServerAddress, a setting
/// (SYRARIX_LICENSE_SERVER) that defaults to this machine.
/// </summary>
internal sealed class AuthService : IAuthService
{
    /// <summary>
    /// The maker's public key that licence signatures are checked against. It is the maker's and
    /// not part of this repository, so no licence verifies here.
    /// </summary>
    private static readonly byte[] LicenseSigningKey = Array.Empty<byte>();

    /// <summary>
    /// Request paths are resolved with new Uri(ServerAddress, path), so a trailing slash matters: a
    /// base ending in "/api/" gives "/api/auth/email", while one ending in "/api" drops the "api"
    /// segment. The environment variable is used only when it is non-empty.
    /// </summary>
    internal static Uri ServerAddress { get; set; } = new(
        Environment.GetEnvironmentVariable("SYRARIX_LICENSE_SERVER") is { Length: > 0 } address
            ? address
            : "http://127.0.0.1:5081/");

    /// <summary>
    /// One client is shared by every instance. When the 30-second timeout expires, the call
    /// surfaces as a TaskCanceledException; PostAsync reports this as "did not answer in time"
    /// unless the caller's own token was cancelled.
    /// </summary>
    private static readonly HttpClient Http = new(new ServerTimeHandler(new HttpClientHandler()))
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    private readonly SeatRequestOperation _seatRequest = new();
    /// <summary>
    /// Set by AuthAsync (trimmed) and by SSO, and cleared by Logout. The OTP step refuses to run
    /// without it, and ApplyLicense copies it into Constants.UserEmail.
    /// </summary>
    private string _pendingEmail;
    /// <summary>
    /// Non-null only after ApplyLicense accepted a verified token with a valid lease. While it is
    /// null, the organization-block checks answer false and DailyLimitETADate answers null.
    /// </summary>
    private LicenseData _license;

    public AuthService()
    {
        // The EULA counts as accepted when a token of that kind is present in the store. The
        // stored licence is then reapplied, so a previous session signs in again at start-up
        // without a network call.
        HasAcceptedEula.Active = LocalStore.InStore(TokenKind.EULA);
        RequiresEulaAcceptance.Active = !HasAcceptedEula.Active;
        ApplyLicense(LocalStore.Read(TokenKind.APP));
    }

    public BooleanBinding IsLoggedIn { get; } = new() { Active = false };
    public BooleanBinding IsLicenseInvalid { get; } = new() { Active = false };
    public BooleanBinding IsLicenseCheckPending { get; } = new() { Active = false };
    public BooleanBinding HasAcceptedEula { get; } = new() { Active = false };
    public BooleanBinding RequiresEulaAcceptance { get; } = new() { Active = true };
    public StringBinding UserEmail { get; } = new(string.Empty);
    public StringBinding LicenseType { get; } = new(string.Empty);
    public StringBinding LicenseValidUntil { get; } = new(string.Empty);
    public StringBinding SeatRequestStatus { get; } = new(string.Empty);
    public BooleanBinding IsSeatRequestActive { get; } = new() { Active = false };
    public SeatState Seat { get; private set; } = new();
    /// <summary>
    /// A stored DateTime.MinValue is treated as no date and yields null.
    /// </summary>
    public DateTime? DailyLimitETADate => _license?.DailyLimitETADate is { } eta && eta != DateTime.MinValue ? eta : null;

    public event Action OrganizationFeatureAccessChanged;
    public event Action SeatChanged;
    public event Action<SeatClaimRequest> SeatClaimRequested;

    /// <summary>
    /// A device id from the machine and user names; the server binds licences to it.
    /// </summary>
    internal static string HardwareId =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}")))[..32];

    /// <summary>
    /// True when the token is "base64(JSON).base64(signature)", its signature verifies against
    /// the maker's licence key, and it was issued to this device.
    /// </summary>
    internal static bool ValidateAppToken(string token, out LicenseData license)
    {
        license = null;
        if (string.IsNullOrWhiteSpace(token))
            return false;
        // The token must split into exactly two parts: "a.b" passes this check, while "a.b.c"
        // gives three parts and is rejected.
        var parts = token.Split('.');
        if (parts.Length != 2 || LicenseSigningKey.Length == 0)
            return false;
        // The signature is checked over the decoded payload bytes, not over the base64 text.
        // Malformed base64, an unreadable key, bad JSON or a missing field each end in false
        // rather than an exception; exceptions of any other type still propagate.
        try
        {
            byte[] payload = Convert.FromBase64String(parts[0]);
            byte[] signature = Convert.FromBase64String(parts[1]);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(LicenseSigningKey, out _);
            if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
                return false;
            var candidate = new LicenseData(token);
            // HardwareId is uppercase hex from Convert.ToHexString, so the comparison ignores case
            // in case the licence carries lowercase hex.
            if (!string.Equals(candidate.HardwareId, HardwareId, StringComparison.OrdinalIgnoreCase))
                return false;
            license = candidate;
            return true;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException or KeyNotFoundException or ArgumentException)
        {
            return false;
        }
    }

    public bool IsFeatureBlockedByOrganization(FeatureName feature) => _license?.IsBlockedByOrganization(feature) ?? false;

    public bool IsCapabilityBlockedByOrganization(OrganizationCapability capability) =>
        _license?.IsBlockedByOrganization(capability) ?? false;

    public async Task<AuthResult> AuthAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return AuthResult.Fail("Enter your email address.");
        // The email is kept before the request so that the OTP step can send the same address.
        _pendingEmail = email.Trim();
        var reply = await PostAsync("auth/email", new { email = _pendingEmail, hardware_id = HardwareId, device_name = Environment.MachineName });
        // A 409 reply is flagged as a seat conflict and reported as SeatBusy instead of a plain
        // failure.
        if (!reply.Ok)
            return reply.Seat ? AuthResult.SeatBusy(reply.Error) : AuthResult.Fail(reply.Error);
        // Any status other than "otp_required" means the reply must already carry the jwt and
        // app_token that CompleteSignInAsync reads.
        return Text(reply.Body, "status") == "otp_required"
            ? AuthResult.OtpNeeded("Enter the code sent to your email.")
            : await CompleteSignInAsync(reply.Body);
    }

    public async Task<AuthResult> AuthWithOTPAsync(string otpPassword)
    {
        if (_pendingEmail is null)
            return AuthResult.Fail("Start by entering your email address.");
        var reply = await PostAsync("auth/otp", new { email = _pendingEmail, otp = otpPassword, hardware_id = HardwareId });
        if (!reply.Ok)
            return reply.Seat ? AuthResult.SeatBusy(reply.Error) : AuthResult.Fail(reply.Error);
        return await CompleteSignInAsync(reply.Body);
    }

    public async Task<AuthResult> AuthWithSSOAsync(string provider, string email)
    {
        var reply = await PostAsync("auth/sso", new { provider, email, hardware_id = HardwareId });
        if (!reply.Ok)
            return AuthResult.Fail(reply.Error);
        // CompleteSignInAsync reads the jwt and app_token from this same reply; when they are
        // absent, the sign-in is reported as an invalid licence. Unlike the email paths, a 409
        // here is not reported as SeatBusy.
        if (Text(reply.Body, "authorize_url") is { Length: > 0 } url)
            OpenInBrowser(url);
        _pendingEmail = email;
        return await CompleteSignInAsync(reply.Body);
    }

    public async Task<AuthResult> AcceptEulaAsync()
    {
        var reply = await PostAsync("eula/accept", new { jwt = LocalStore.Read(TokenKind.JWT), hardware_id = HardwareId });
        if (!reply.Ok)
            return AuthResult.Fail(reply.Error);
        // The server's eula_token is stored, or the literal "accepted" when it sent none, so that
        // the presence check in the constructor passes on the next start. Where the store is
        // unavailable, acceptance lasts only for this session.
        TryStore(Text(reply.Body, "eula_token") ?? "accepted", TokenKind.EULA);
        HasAcceptedEula.Active = true;
        RequiresEulaAcceptance.Active = false;
        return AuthResult.Ok(UserEmail.Text);
    }

    public async Task OpenAnalyticsDashboardAsync()
    {
        // Failures are silent: no browser opens and nothing is reported.
        var reply = await PostAsync("analytics/dashboard", new { jwt = LocalStore.Read(TokenKind.JWT) });
        if (reply.Ok && Text(reply.Body, "url") is { Length: > 0 } url)
            OpenInBrowser(url);
    }

    /// <summary>
    /// Forgets the account and its licence on this device and turns every feature off.
    /// </summary>
    public void Logout()
    {
        // The lease is released first because the release reads the JWT that the next step clears.
        // ApplyLicense(null) then leaves IsLicenseInvalid false, since no token was given.
        ReleaseLicenseForShutdown();
        foreach (var kind in new[] { TokenKind.JWT, TokenKind.APP, TokenKind.CFG })
            TryClear(kind);
        _pendingEmail = null;
        ApplyLicense(null);
    }

    /// <summary>
    /// Hands the device's lease back to the server, best effort, when the last instance closes.
    /// </summary>
    internal void ReleaseLicenseForShutdown()
    {
        if (LocalStore.Read(TokenKind.JWT) is not { Length: > 0 } jwt)
            return;
        try
        {
            // This blocks for at most three seconds. On timeout, Wait returns false and the
            // request carries on unobserved. Exceptions escaping PostAsync arrive wrapped in an
            // AggregateException and are dropped.
            PostAsync("license/release", new { jwt, hardware_id = HardwareId }).Wait(TimeSpan.FromSeconds(3));
        }
        catch (AggregateException)
        {
        }
    }

    public Task StartSeatRequestAsync() => _seatRequest.Run(async token =>
    {
        IsSeatRequestActive.Active = true;
        SeatRequestStatus.Text = "Requesting the seat...";
        try
        {
            // The token comes from the operation, so CancelSeatRequestAsync can abort this
            // request.
            var reply = await PostAsync("seat/request", new { jwt = LocalStore.Read(TokenKind.JWT), hardware_id = HardwareId }, token);
            SeatRequestStatus.Text = reply.Ok ? Text(reply.Body, "message") ?? string.Empty : reply.Error;
            // The claim event fires only for an object-valued "claim"; a missing or non-integer
            // seconds_remaining becomes 0.
            if (reply.Ok && reply.Body.TryGetProperty("claim", out var claim) && claim.ValueKind == JsonValueKind.Object)
                SeatClaimRequested?.Invoke(new SeatClaimRequest
                {
                    ClaimId = Text(claim, "claim_id"),
                    RequesterDeviceName = Text(claim, "requester_device_name"),
                    SecondsRemaining = claim.TryGetProperty("seconds_remaining", out var seconds) && seconds.TryGetInt32(out var s) ? s : 0,
                });
            // The seat is rechecked even after a failed request, so Seat reflects the server's
            // current view.
            await RecheckSeatAsync();
        }
        finally
        {
            // The flag is reset even when the request is cancelled or throws.
            IsSeatRequestActive.Active = false;
        }
    });

    public Task CancelSeatRequestAsync() => _seatRequest.Cancel();

    public async Task RecheckSeatAsync()
    {
        var reply = await PostAsync("seat/state", new { jwt = LocalStore.Read(TokenKind.JWT), hardware_id = HardwareId });
        var seat = new SeatState();
        if (reply.Ok)
        {
            // A missing or unrecognised "block" value (Enum.TryParse fails on null) yields
            // SeatBlock.None.
            seat.Block = Enum.TryParse(Text(reply.Body, "block"), true, out SeatBlock block) ? block : SeatBlock.None;
            seat.HolderDevice = Text(reply.Body, "holder_device") ?? string.Empty;
            seat.Message = Text(reply.Body, "message") ?? string.Empty;
            // Only a JSON true counts; a string "true" or a missing field gives false.
            seat.HolderOnline = reply.Body.TryGetProperty("holder_online", out var online) && online.ValueKind == JsonValueKind.True;
        }
        else if (reply.Seat)
        {
            seat.Block = SeatBlock.Locked;
            seat.Message = reply.Error;
        }
        Seat = seat;
        SeatChanged?.Invoke();
    }

    public async Task<SeatClaimResult> RespondToSeatClaimAsync(bool approve)
    {
        // A failed request reports the status "declined" even when approve was true; Action still
        // records what was asked.
        var reply = await PostAsync("seat/claim", new { jwt = LocalStore.Read(TokenKind.JWT), hardware_id = HardwareId, approve });
        return new SeatClaimResult
        {
            Status = reply.Ok ? Text(reply.Body, "status") : "declined",
            Action = approve ? "approve" : "decline",
            Message = reply.Ok ? Text(reply.Body, "message") : reply.Error,
            HolderDeviceName = reply.Ok ? Text(reply.Body, "holder_device_name") : null,
            RequesterDeviceName = reply.Ok ? Text(reply.Body, "requester_device_name") : null,
        };
    }

    internal async Task<GeminiTextAccessToken> GetAiTextAccessTokenAsync(AiTextPurpose purpose, bool forceRefresh, CancellationToken ct)
    {
        // RequireAsync throws an InvalidOperationException carrying the server's error, so the
        // caller sees the failure instead of an empty token.
        var body = await RequireAsync("ai/text-token", new { jwt = LocalStore.Read(TokenKind.JWT), purpose = purpose.ToString(), force = forceRefresh }, ct);
        return new GeminiTextAccessToken(Text(body, "access_token"), Expiry(body), Text(body, "project_id"),
            Text(body, "model_id"), Text(body, "lease_id"));
    }

    internal async Task<GeminiLiveAccessToken> GetAiLiveAccessTokenAsync(bool forceRefresh, CancellationToken ct)
    {
        var body = await RequireAsync("ai/live-token", new { jwt = LocalStore.Read(TokenKind.JWT), force = forceRefresh }, ct);
        return new GeminiLiveAccessToken(Text(body, "token"), Expiry(body), Text(body, "model_id"), Text(body, "lease_id"));
    }

    /// <summary>
    /// The Miro token the server holds for this account, or null when none is connected.
    /// </summary>
    internal async Task<MiroAccessToken> GetMiroAccessTokenAsync(bool forceRefresh, CancellationToken ct)
    {
        // Unlike the other token calls, this one maps any failure or an empty token to null
        // instead of throwing.
        var reply = await PostAsync("miro/token", new { jwt = LocalStore.Read(TokenKind.JWT), refresh = forceRefresh }, ct);
        if (!reply.Ok || Text(reply.Body, "access_token") is not { Length: > 0 } token)
            return null;
        return new MiroAccessToken(token, Expiry(reply.Body), Text(reply.Body, "team_id"));
    }

    internal async Task<string> GetMiroAuthorizeUrlAsync(CancellationToken ct) =>
        Text(await RequireAsync("miro/authorize", new { jwt = LocalStore.Read(TokenKind.JWT) }, ct), "url");

    internal async Task DisconnectMiroAsync(CancellationToken ct) =>
        await RequireAsync("miro/disconnect", new { jwt = LocalStore.Read(TokenKind.JWT) }, ct);

    internal async Task UploadAssistantTraceAsync(AssistantTraceUploadPackage package, CancellationToken ct) =>
        await RequireAsync("assistant/traces", package, ct);

    /// <summary>
    /// A licensed request to the server's report API (entitlement, redeem), for the report
    /// payment client.
    /// </summary>
    internal Task<JsonElement> SendLicensingAsync(HttpMethod method, string path, object body, CancellationToken ct) =>
        RequireAsync("report/" + path, new { jwt = LocalStore.Read(TokenKind.JWT), request = body }, ct, method);

    private async Task<AuthResult> CompleteSignInAsync(JsonElement body)
    {
        string jwt = Text(body, "jwt");
        string appToken = Text(body, "app_token");
        // Both a JWT and an app token that verifies for this device are required.
        // ApplyLicense(null) clears the invalid flag, so it must run before the flag is set.
        if (string.IsNullOrEmpty(jwt) || !ValidateAppToken(appToken, out _))
        {
            ApplyLicense(null);
            IsLicenseInvalid.Active = true;
            return AuthResult.Fail("The licensing server returned no valid licence for this device.");
        }
        // Storing the tokens before applying them lets the next start restore this sign-in through
        // the constructor.
        TryStore(jwt, TokenKind.JWT);
        TryStore(appToken, TokenKind.APP);
        ApplyLicense(appToken);
        await RecheckSeatAsync();
        return AuthResult.Ok(_pendingEmail);
    }

    /// <summary>
    /// A valid licence signs the user in and sets the features it grants; anything else signs
    /// out and turns every feature off.
    /// </summary>
    private void ApplyLicense(string appToken)
    {
        IsLicenseCheckPending.Active = false;
        // A verified token whose lease is no longer valid still signs out; because the token is
        // non-empty, IsLicenseInvalid is then set.
        if (ValidateAppToken(appToken, out var license) && license.LeaseValid)
        {
            _license = license;
            IsLoggedIn.Active = true;
            IsLicenseInvalid.Active = false;
            LicenseType.Text = license.Type;
            LicenseValidUntil.Text = license.ValidUntilDate?.ToString("yyyy-MM-dd") ?? string.Empty;
            Constants.LicenseId = license.Id;
            Constants.LicenseType = license.Type;
            Constants.HardwareId = HardwareId;
            // With no pending email, as at start-up, the address from an earlier sign-in is kept.
            Constants.UserEmail = _pendingEmail ?? Constants.UserEmail;
            UserEmail.Text = Constants.UserEmail ?? string.Empty;
            SyrarixData.AnalysisManagerCollection.SetFeatureState(license);
        }
        else
        {
            _license = null;
            IsLoggedIn.Active = false;
            // Only a given token can be invalid: null from Logout or an empty store leaves the
            // flag false.
            IsLicenseInvalid.Active = !string.IsNullOrEmpty(appToken);
            LicenseType.Text = string.Empty;
            LicenseValidUntil.Text = string.Empty;
            Constants.LicenseId = Constants.LicenseType = null;
            SyrarixData.AnalysisManagerCollection.ClearFeatureState();
        }
        // Raised in both branches, so listeners re-read organization blocks after every sign-in
        // and sign-out.
        OrganizationFeatureAccessChanged?.Invoke();
    }

    /// <summary>
    /// Seat is true only for a 409 status, and Body is default (Undefined) when the answer was not
    /// JSON.
    /// </summary>
    private readonly record struct Reply(bool Ok, bool Seat, string Error, JsonElement Body);

    /// <summary>
    /// Posts JSON and reads the JSON answer; a refusal, an unreachable server or a non-JSON answer
    /// comes back as a failed reply with the server's error text when it gave one.
    /// </summary>
    private static async Task<Reply> PostAsync(string path, object body, CancellationToken ct = default, HttpMethod method = null)
    {
        try
        {
            // The body is always sent as JSON, even when another method is given; the method
            // defaults to POST.
            using var request = new HttpRequestMessage(method ?? HttpMethod.Post, new Uri(ServerAddress, path))
            {
                Content = JsonContent.Create(body),
            };
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read for error statuses too, so the server's error text can be reported.
            string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonElement json = default;
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Clone gives an element that does not depend on the parsed document. Unparsable
                // text leaves json at its default, which never counts as an object.
                try { json = JsonDocument.Parse(text).RootElement.Clone(); }
                catch (JsonException) { }
            }
            // Success needs both a 2xx status and a JSON object: a 200 with an array body fails
            // with the generic "(200)" message. For example, a 500 with {"error":"x"} gives
            // Reply(false, false, "x"), and a 409 with an empty body gives Seat true and "(409)".
            if (response.IsSuccessStatusCode && json.ValueKind == JsonValueKind.Object)
                return new Reply(true, false, null, json);
            string error = json.ValueKind == JsonValueKind.Object ? Text(json, "error") : null;
            return new Reply(false, response.StatusCode == System.Net.HttpStatusCode.Conflict,
                string.IsNullOrEmpty(error) ? $"The licensing server refused the request ({(int)response.StatusCode})." : error, json);
        }
        catch (HttpRequestException ex)
        {
            return new Reply(false, false, "The licensing server could not be reached: " + ex.Message, default);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only for a timeout; when the caller cancelled, the TaskCanceledException
            // passes through to the caller.
            return new Reply(false, false, "The licensing server did not answer in time.", default);
        }
    }

    private static async Task<JsonElement> RequireAsync(string path, object body, CancellationToken ct, HttpMethod method = null)
    {
        var reply = await PostAsync(path, body, ct, method).ConfigureAwait(false);
        return reply.Ok ? reply.Body : throw new InvalidOperationException(reply.Error);
    }

    /// <summary>
    /// Returns null for a non-object element, a missing property or a non-string value, so a
    /// numeric field reads as null.
    /// </summary>
    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A missing or unparsable expires_at falls back to the current time.
    /// </summary>
    private static DateTimeOffset Expiry(JsonElement body) =>
        DateTimeOffset.TryParse(Text(body, "expires_at"), out var expires) ? expires : DateTimeOffset.UtcNow;

    /// <summary>
    /// The local store protects with DPAPI, which only Windows has; elsewhere nothing is kept
    /// and the session signs in afresh.
    /// </summary>
    private static void TryStore(string value, TokenKind kind)
    {
        // Only PlatformNotSupportedException is swallowed; any other store failure reaches the
        // caller.
        try { LocalStore.Write(value, kind); }
        catch (PlatformNotSupportedException) { }
    }

    private static void TryClear(TokenKind kind)
    {
        try { LocalStore.Clear(kind); }
        catch (System.IO.IOException) { }
    }

    private static void OpenInBrowser(string url)
    {
        // UseShellExecute lets the operating system open the URL in its default handler. When no
        // handler can be started, the call does nothing.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
