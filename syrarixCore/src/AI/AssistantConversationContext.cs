/*
 * Keeps a bounded log of recent user and assistant messages from the text and voice channels. It
 * renders the other channel's messages as a handoff block for prompts. A lock guards the queue for
 * adding and snapshotting. Add collapses whitespace, drops blank text and evicts the oldest
 * entries beyond 16. BuildContextBlock copies the queue under the lock, then filters, orders and
 * formats the copy outside it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace syrarix.Core.AI;

internal sealed class AssistantConversationContext
{
    /// <summary>
    /// Queue capacity, which is larger than the 10 rendered, so filtering by channel still has
    /// entries to choose from.
    /// </summary>
    private const int MaxEntries = 16;
    private const int MaxContextEntries = 10;
    /// <summary>
    /// Longer texts are cut to 257 characters plus "...".
    /// </summary>
    private const int MaxEntryLength = 260;

    private readonly object _lock = new();
    private readonly Queue<ConversationEntry> _entries = new();

    public void AddUserMessage(AssistantChannel channel, string text)
    {
        Add(channel, ConversationRole.User, text);
    }

    public void AddAssistantMessage(AssistantChannel channel, string text)
    {
        Add(channel, ConversationRole.Assistant, text);
    }

    public string BuildContextBlock(AssistantChannel targetChannel)
    {
        ConversationEntry[] snapshot;
        lock (_lock)
        {
            snapshot = _entries.ToArray();
        }

        if (snapshot.Length == 0)
        {
            return string.Empty;
        }

        // Keeps only entries from other channels, so a text request sees voice messages only. It
        // then orders them by time and keeps the newest 10.
        ConversationEntry[] entries = snapshot
            .Where(entry => entry.Channel != targetChannel)
            .OrderBy(entry => entry.TimestampUtc)
            .TakeLast(MaxContextEntries)
            .ToArray();

        // Empty when every stored entry came from the target channel.
        if (entries.Length == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        builder.AppendLine("[RECENT CROSS-CHANNEL CONTEXT]");
        builder.AppendLine("Text chat and live voice are one syrarix assistant. Use this compact handoff context only to resolve references between typing and speaking. Current syrarix settings from tools are still the source of truth.");
        builder.AppendLine($"Current channel: {FormatChannel(targetChannel)}.");

        foreach (ConversationEntry entry in entries)
        {
            string source = FormatChannel(entry.Channel);
            string role = entry.Role == ConversationRole.User ? "user" : "assistant";
            builder.AppendLine($"- {source} {role}: {Truncate(entry.Text, MaxEntryLength)}");
        }

        return builder.ToString().TrimEnd();
    }

    private void Add(AssistantChannel channel, ConversationRole role, string text)
    {
        string normalized = NormalizeWhitespace(text);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        lock (_lock)
        {
            _entries.Enqueue(new ConversationEntry(channel, role, normalized, DateTime.UtcNow));
            // Drops the oldest entries until 16 remain.
            while (_entries.Count > MaxEntries)
            {
                _entries.Dequeue();
            }
        }
    }

    /// <summary>
    /// Any value other than Voice formats as "text".
    /// </summary>
    private static string FormatChannel(AssistantChannel channel)
    {
        return channel switch
        {
            AssistantChannel.Voice => "voice",
            _ => "text"
        };
    }

    /// <summary>
    /// Collapses each whitespace run to one space and trims the ends. For example, " a \n\t b "
    /// becomes "a b".
    /// </summary>
    private static string NormalizeWhitespace(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        bool previousWasWhitespace = false;

        foreach (char character in value)
        {
            if (char.IsWhiteSpace(character))
            {
                if (!previousWasWhitespace)
                {
                    builder.Append(' ');
                }

                previousWasWhitespace = true;
                continue;
            }

            builder.Append(character);
            previousWasWhitespace = false;
        }

        return builder.ToString().Trim();
    }

    private static string Truncate(string value, int maxLength)
    {
        if (value.Length <= maxLength)
        {
            return value;
        }

        // For example, 300 characters with a limit of 260 become the first 257 followed by "...".
        return value[..Math.Max(0, maxLength - 3)] + "...";
    }

    private sealed record ConversationEntry(
        AssistantChannel Channel,
        ConversationRole Role,
        string Text,
        DateTime TimestampUtc);

    private enum ConversationRole
    {
        User,
        Assistant
    }
}
