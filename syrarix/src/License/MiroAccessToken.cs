/*
 * Immutable holder of an access token, its UTC expiry and a team id; nothing here checks the
 * expiry or the contents.
 */
using System;

namespace syrarix.License;

internal sealed class MiroAccessToken
{
    internal MiroAccessToken(string accessToken, DateTimeOffset expiresAtUtc, string teamId)
    {
        AccessToken = accessToken;
        ExpiresAtUtc = expiresAtUtc;
        TeamId = teamId;
    }

    internal string AccessToken { get; }

    internal DateTimeOffset ExpiresAtUtc { get; }

    internal string TeamId { get; }
}
