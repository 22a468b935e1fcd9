/*
 * Internal assistant channel choice: Text, the default zero value, or Voice.
 */
namespace syrarix.Core.AI;

internal enum AssistantChannel
{
    Text,
    Voice
}
