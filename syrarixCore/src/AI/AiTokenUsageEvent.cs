/*
 * Record tying a token usage snapshot to purpose, channel, model and lease.
 */
namespace syrarix.Core.AI;

public sealed record AiTokenUsageEvent(
    string Purpose,
    string Channel,
    string Model,
    string LeaseId,
    AiTokenUsageSnapshot Usage);
