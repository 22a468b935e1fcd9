/*
 * Describes session seats: who holds the seat and why it is blocked, a pending claim request, and
 * a claim's outcome with its status.
 */
using System;

namespace syrarix.Data.Interfaces;

/// <summary>
/// State of a session seat (line).
/// </summary>
public class SeatState
{
    public SeatBlock Block { get; set; }
    public string HolderDevice { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool HolderOnline { get; set; }
    public DateTime? HolderLastSeenUtc { get; set; }
    public DateTime? AutoReleaseUtc { get; set; }

    /// <summary>
    /// Any Block other than None counts as blocked.
    /// </summary>
    public bool IsBlocked => Block != SeatBlock.None;
}

public class SeatClaimRequest
{
    public string ClaimId { get; set; }
    public string RequesterDeviceName { get; set; }
    public int SecondsRemaining { get; set; }
}

public class SeatClaimResult
{
    public string Status { get; set; }      // pending | delivered | transferred | declined
    public string Action { get; set; }
    public string Message { get; set; }
    public string HolderDeviceName { get; set; }
    public string RequesterDeviceName { get; set; }
    public int SecondsRemaining { get; set; }

    /// <summary>
    /// Status is compared as exact lowercase strings. Any other value, including null, makes all
    /// three checks false.
    /// </summary>
    public bool IsOpen => Status == "pending" || Status == "delivered";
    public bool IsTransferred => Status == "transferred";
    public bool IsDeclined => Status == "declined";
}
