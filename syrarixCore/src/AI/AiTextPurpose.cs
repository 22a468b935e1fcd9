/*
 * Two AI text purposes, chat and insights, numbered zero and one.
 */
namespace syrarix.Core.AI;

public enum AiTextPurpose
{
    ChatText,
    InsightsText,
}
