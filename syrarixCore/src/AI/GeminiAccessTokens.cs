/*
 * Immutable Gemini text and live access tokens, each with expiry, model and lease; only text names
 * a project.
 */
namespace syrarix.Core.AI;

public sealed record GeminiTextAccessToken(
    string AccessToken,
    DateTimeOffset ExpiresAtUtc,
    string ProjectId,
    string ModelId,
    string LeaseId);

public sealed record GeminiLiveAccessToken(
    string Token,
    DateTimeOffset ExpiresAtUtc,
    string ModelId,
    string LeaseId);
