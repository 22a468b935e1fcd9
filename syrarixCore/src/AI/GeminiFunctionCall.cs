/*
 * Carries one Gemini function call: its name, call id and raw JSON arguments.
 */
namespace syrarix.Core.AI;

internal sealed record GeminiFunctionCall(string Name, string Id, string ArgsJson);
