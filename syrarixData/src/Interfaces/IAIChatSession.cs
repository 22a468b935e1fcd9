using System;
using System.Threading.Tasks;

namespace syrarix.Data.Interfaces;

/// <summary>
/// Represents a stateful multi-turn chat session with conversation history.
/// </summary>
public interface IAIChatSession : IDisposable
{
    /// <summary>
    /// Sends a user message and streams the AI response. History is maintained across calls.
    /// </summary>
    Task ChatAsync(string userPrompt);

    /// <summary>
    /// Raised with the complete AI response text after the full reply is received.
    /// </summary>
    event Action<string> OnAiResponse;

    /// <summary>
    /// Raised when the AI turn is fully complete (all chunks delivered).
    /// </summary>
    event Action OnResponseComplete;

    /// <summary>
    /// Raised with a status message about a tool call being executed.
    /// </summary>
    event Action<string> OnSystemStatus;

    /// <summary>
    /// Raised for every individual text chunk as it arrives from the server.
    /// </summary>
    event Action<string> OnAiResponseChunk;
}
