/*
 * Voice session states; Idle equals Inactive and Running equals Active.
 */
namespace syrarix.UI.Core.Services;

public enum LiveVoiceState
{
    Inactive,
    Starting,
    Active,
    Stopping,
    Idle = Inactive,
    Running = Active,
}
