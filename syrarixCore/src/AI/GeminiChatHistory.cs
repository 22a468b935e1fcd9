/*
 * Keeps a Gemini conversation history in a shape a request can accept. The entries are arbitrary
 * objects, and each one is serialized to JSON whenever it needs to be inspected. Every check goes
 * through Inspect, which reads the role and the kinds of parts in an entry. A turn is a user
 * prompt with text, inline data or file data, plus everything after it up to the next such prompt.
 * TrimToMaxValidContents drops whole turns from the front while tracking one protected index,
 * RepairForRequest removes or patches function call and response entries until the list settles,
 * and IsValidForRequest and CanSendToGemini test the result without changing it.
 */
using System.Text;
using System.Text.Json;

namespace syrarix.Core.AI;

internal static class GeminiChatHistory
{
    /// <summary>
    /// Drops the oldest whole turns until the count is at most maxContents, and returns
    /// protectedStartIndex moved to its new position. Because whole turns are removed, the result
    /// can fall well under the limit. Example: turns 0-2, 3-5 and 6-7 with maxContents 4 and
    /// protected index 6: removing 0-2 leaves 5 entries with the index at 3, then removing the next
    /// 0-2 leaves 2 entries with the index at 0.
    /// </summary>
    internal static int TrimToMaxValidContents(
        List<object> history,
        int maxContents,
        int protectedStartIndex = -1)
    {
        ArgumentNullException.ThrowIfNull(history);
        // An empty list or a limit below 1 leaves the list untouched and returns the index as
        // given.
        if (history.Count == 0 || maxContents < 1)
            return protectedStartIndex;

        // Entries before the first prompt are removed first, so the turn ranges cover the list
        // from index 0; a list with no prompt at all is cleared.
        RemovePrefixBeforeFirstUserPrompt(history, ref protectedStartIndex);
        while (history.Count > maxContents)
        {
            var ranges = GetTurnRanges(history);
            if (ranges.Count <= 1)
                break;

            // Picks the turn that must survive; without a protected index it is the last turn, and
            // it falls back to the last turn when no range contains the index.
            var finalTurnIndex = protectedStartIndex >= 0
                ? ranges.FindIndex(range => range.Start <= protectedStartIndex && protectedStartIndex <= range.End)
                : ranges.Count - 1;
            if (finalTurnIndex < 0)
                finalTurnIndex = ranges.Count - 1;
            // Stops when the turn to keep is already the oldest, so it can still exceed
            // maxContents.
            if (finalTurnIndex == 0)
                break;

            var first = ranges[0];
            RemoveRange(history, first.Start, first.End - first.Start + 1, ref protectedStartIndex);
        }

        return protectedStartIndex;
    }

    /// <summary>
    /// Repairs the list in place and reports whether anything changed. After each fix, i is set to
    /// -1 so the scan restarts at 0, because insertions and removals shift indexes and can
    /// invalidate earlier entries. A call without a prompt or response before it loses its whole
    /// turn. A call whose next entry is missing or lacks matching responses gets aborted responses,
    /// and a response not directly after a call is removed alone.
    /// </summary>
    internal static bool RepairForRequest(List<object> history)
    {
        ArgumentNullException.ThrowIfNull(history);

        var changed = false;
        var protectedStartIndex = -1;
        changed |= RemovePrefixBeforeFirstUserPrompt(history, ref protectedStartIndex);

        for (var i = 0; i < history.Count; i++)
        {
            var info = Inspect(history[i]);
            if (info.HasFunctionCall && !HasValidFunctionCallPredecessor(history, i))
            {
                RemoveTurnContaining(history, i);
                changed = true;
                i = -1;
                continue;
            }

            if (info.HasFunctionCall && EnsureFunctionCallHasResponses(history, i))
            {
                changed = true;
                i = -1;
                continue;
            }

            if (info.HasFunctionResponse && !HasValidFunctionResponsePredecessor(history, i))
            {
                history.RemoveAt(i);
                changed = true;
                i = -1;
            }
        }

        return changed;
    }

    /// <summary>
    /// Empty counts as valid; otherwise the first entry must be a prompt, each call must follow a
    /// prompt or response entry, and each response must directly follow a call entry.
    /// </summary>
    internal static bool IsValidForRequest(IReadOnlyList<object> history)
    {
        if (history.Count == 0)
            return true;
        if (!Inspect(history[0]).IsUserPrompt)
            return false;

        for (var i = 0; i < history.Count; i++)
        {
            var info = Inspect(history[i]);
            if (info.HasFunctionCall && !HasValidFunctionCallPredecessor(history, i))
                return false;
            if (info.HasFunctionResponse && !HasValidFunctionResponsePredecessor(history, i))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Beyond validity, the last entry must be a prompt or a function response, so a history ending
    /// in a model reply or a bare call is refused.
    /// </summary>
    internal static bool CanSendToGemini(IReadOnlyList<object> history)
    {
        if (history.Count == 0 || !IsValidForRequest(history))
            return false;

        var lastInfo = Inspect(history[^1]);
        return lastInfo.IsUserPrompt || lastInfo.HasFunctionResponse;
    }

    /// <summary>
    /// One part can set several flags. A missing role reads as empty, and a missing or non-array
    /// parts value leaves every flag false.
    /// </summary>
    internal static GeminiContentInfo Inspect(object content)
    {
        var element = ToJsonElement(content);
        var role = element.TryGetProperty("role", out var roleElement)
            ? roleElement.GetString() ?? string.Empty
            : string.Empty;
        var hasFunctionCall = false;
        var hasFunctionResponse = false;
        var hasStandardContent = false;

        if (element.TryGetProperty("parts", out var parts) && parts.ValueKind == JsonValueKind.Array)
        {
            foreach (var part in parts.EnumerateArray())
            {
                if (part.TryGetProperty("functionCall", out _))
                    hasFunctionCall = true;
                if (part.TryGetProperty("functionResponse", out _))
                    hasFunctionResponse = true;
                if (part.TryGetProperty("text", out _) ||
                    part.TryGetProperty("inlineData", out _) ||
                    part.TryGetProperty("fileData", out _))
                {
                    hasStandardContent = true;
                }
            }
        }

        return new(role, hasFunctionCall, hasFunctionResponse, hasStandardContent);
    }

    /// <summary>
    /// Returns whether the list changed; with no prompt the list is cleared and the protected index
    /// reset to -1, otherwise RemoveRange shifts it.
    /// </summary>
    private static bool RemovePrefixBeforeFirstUserPrompt(List<object> history, ref int protectedStartIndex)
    {
        var firstUserPromptIndex = history.FindIndex(content => Inspect(content).IsUserPrompt);
        if (firstUserPromptIndex < 0)
        {
            if (history.Count == 0)
                return false;

            history.Clear();
            protectedStartIndex = -1;
            return true;
        }

        if (firstUserPromptIndex <= 0)
            return false;

        RemoveRange(history, 0, firstUserPromptIndex, ref protectedStartIndex);
        return true;
    }

    /// <summary>
    /// A call at index 0 has no predecessor and is always invalid.
    /// </summary>
    private static bool HasValidFunctionCallPredecessor(IReadOnlyList<object> history, int index)
    {
        if (index <= 0)
            return false;

        var predecessor = Inspect(history[index - 1]);
        return predecessor.IsUserPrompt || predecessor.HasFunctionResponse;
    }

    private static bool HasValidFunctionResponsePredecessor(IReadOnlyList<object> history, int index)
    {
        return index > 0 && Inspect(history[index - 1]).HasFunctionCall;
    }

    /// <summary>
    /// If the next entry is absent or holds no response, one new entry answering every call is
    /// inserted after the call. Otherwise only the calls with no matching response get aborted
    /// parts appended to that entry. Returns false when nothing was needed, including an entry with
    /// no call parts.
    /// </summary>
    private static bool EnsureFunctionCallHasResponses(List<object> history, int index)
    {
        var calls = GetFunctionCalls(history[index]);
        if (calls.Count == 0)
            return false;

        if (index + 1 >= history.Count || !Inspect(history[index + 1]).HasFunctionResponse)
        {
            history.Insert(index + 1, CreateAbortedFunctionResponseContent(calls));
            return true;
        }

        var existingResponses = GetFunctionResponses(history[index + 1]);
        var missingCalls = calls
            .Where(call => !existingResponses.Any(response => FunctionCallMatchesResponse(call, response)))
            .ToList();
        if (missingCalls.Count == 0)
            return false;

        history[index + 1] = AppendFunctionResponses(history[index + 1], missingCalls);
        return true;
    }

    /// <summary>
    /// Absent name or id fields become empty strings, so matching can fall back from ids to names.
    /// </summary>
    private static List<GeminiFunctionLink> GetFunctionCalls(object content)
    {
        var links = new List<GeminiFunctionLink>();
        var element = ToJsonElement(content);
        if (!element.TryGetProperty("parts", out var parts) || parts.ValueKind != JsonValueKind.Array)
            return links;

        foreach (var part in parts.EnumerateArray())
        {
            if (!part.TryGetProperty("functionCall", out var functionCall))
                continue;

            links.Add(new(
                functionCall.TryGetProperty("name", out var name) ? name.GetString() ?? string.Empty : string.Empty,
                functionCall.TryGetProperty("id", out var id) ? id.GetString() ?? string.Empty : string.Empty));
        }

        return links;
    }

    private static List<GeminiFunctionLink> GetFunctionResponses(object content)
    {
        var links = new List<GeminiFunctionLink>();
        var element = ToJsonElement(content);
        if (!element.TryGetProperty("parts", out var parts) || parts.ValueKind != JsonValueKind.Array)
            return links;

        foreach (var part in parts.EnumerateArray())
        {
            if (!part.TryGetProperty("functionResponse", out var functionResponse))
                continue;

            links.Add(new(
                functionResponse.TryGetProperty("name", out var name) ? name.GetString() ?? string.Empty : string.Empty,
                functionResponse.TryGetProperty("id", out var id) ? id.GetString() ?? string.Empty : string.Empty));
        }

        return links;
    }

    /// <summary>
    /// Ids decide whenever either side has a non-blank id, compared ordinally, and names are
    /// compared ignoring case only when both ids are blank. Example: a call with id "a" does not
    /// match a response with a blank id, even if the names agree.
    /// </summary>
    private static bool FunctionCallMatchesResponse(GeminiFunctionLink call, GeminiFunctionLink response)
    {
        return !string.IsNullOrWhiteSpace(call.Id) || !string.IsNullOrWhiteSpace(response.Id)
            ? string.Equals(call.Id, response.Id, StringComparison.Ordinal)
            : string.Equals(call.Name, response.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each call gets a payload marked unsuccessful and aborted, and
    /// ChatRuntime.CreateFunctionResponseContent wraps all of them into one entry.
    /// </summary>
    private static object CreateAbortedFunctionResponseContent(IReadOnlyList<GeminiFunctionLink> calls)
    {
        return ChatRuntime.CreateFunctionResponseContent(calls.Select(call => (
            call.Name,
            call.Id,
            (object)new Dictionary<string, object?>
            {
                ["success"] = false,
                ["aborted"] = true,
                ["reason"] = "The previous tool call did not finish before the conversation continued."
            })));
    }

    /// <summary>
    /// Builds a new entry with role "user", holding the existing parts followed by the aborted
    /// ones; other properties of the old entry are not kept. Clone detaches each element from the
    /// document it came from.
    /// </summary>
    private static JsonElement AppendFunctionResponses(object content, IReadOnlyList<GeminiFunctionLink> missingCalls)
    {
        var element = ToJsonElement(content);
        var parts = new List<JsonElement>();
        if (element.TryGetProperty("parts", out var existingParts) && existingParts.ValueKind == JsonValueKind.Array)
        {
            foreach (var part in existingParts.EnumerateArray())
                parts.Add(part.Clone());
        }

        var repairContent = JsonSerializer.SerializeToElement(CreateAbortedFunctionResponseContent(missingCalls));
        foreach (var part in repairContent.GetProperty("parts").EnumerateArray())
            parts.Add(part.Clone());

        var repairedElement = JsonSerializer.SerializeToElement(new
        {
            role = "user",
            parts,
        });
        return repairedElement.Clone();
    }

    /// <summary>
    /// Removes from the nearest prompt at or before index up to, but not including, the next prompt
    /// or the end of the list. If no prompt precedes the index, only that one entry goes.
    /// </summary>
    private static void RemoveTurnContaining(List<object> history, int index)
    {
        if (history.Count == 0 || index < 0 || index >= history.Count)
            return;

        var start = FindTurnStartAtOrBefore(history, index);
        if (start < 0)
        {
            history.RemoveAt(index);
            return;
        }

        var end = FindNextUserPrompt(history, start + 1);
        if (end < 0)
            end = history.Count;
        history.RemoveRange(start, end - start);
    }

    /// <summary>
    /// Removes from the nearest prompt at or before endExclusive - 1 up to endExclusive, and does
    /// nothing when no prompt is found.
    /// </summary>
    private static void RemoveTurnEndingBefore(List<object> history, int endExclusive)
    {
        var start = FindTurnStartAtOrBefore(history, endExclusive - 1);
        if (start < 0)
            return;
        history.RemoveRange(start, endExclusive - start);
    }

    private static int FindTurnStartAtOrBefore(IReadOnlyList<object> history, int index)
    {
        for (var i = Math.Min(index, history.Count - 1); i >= 0; i--)
        {
            if (Inspect(history[i]).IsUserPrompt)
                return i;
        }

        return -1;
    }

    private static int FindNextUserPrompt(IReadOnlyList<object> history, int startIndex)
    {
        for (var i = Math.Max(0, startIndex); i < history.Count; i++)
        {
            if (Inspect(history[i]).IsUserPrompt)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Ranges are inclusive and entries before the first prompt belong to none. Example: prompt,
    /// model, prompt, model, model gives (0,1) and (2,4).
    /// </summary>
    private static List<(int Start, int End)> GetTurnRanges(IReadOnlyList<object> history)
    {
        var ranges = new List<(int Start, int End)>();
        var start = -1;
        for (var i = 0; i < history.Count; i++)
        {
            if (!Inspect(history[i]).IsUserPrompt)
                continue;

            if (start >= 0)
                ranges.Add((start, i - 1));
            start = i;
        }

        if (start >= 0)
            ranges.Add((start, history.Count - 1));
        return ranges;
    }

    /// <summary>
    /// A protected index past the removed block shifts down by count. One inside the block moves to
    /// index, or to the new last entry when index is past the end, which is -1 when the list
    /// becomes empty. Example: with index 2 and count 3, a protected 7 becomes 4 and a protected 3
    /// becomes 2.
    /// </summary>
    private static void RemoveRange(List<object> history, int index, int count, ref int protectedStartIndex)
    {
        history.RemoveRange(index, count);
        if (protectedStartIndex < 0)
            return;

        if (protectedStartIndex >= index + count)
            protectedStartIndex -= count;
        else if (protectedStartIndex >= index)
            protectedStartIndex = index < history.Count ? index : history.Count - 1;
    }

    /// <summary>
    /// Anything that is not already a JsonElement is serialized again on every call.
    /// </summary>
    private static JsonElement ToJsonElement(object content)
    {
        return content is JsonElement element ? element : JsonSerializer.SerializeToElement(content);
    }
}

internal readonly record struct GeminiContentInfo(
    string Role,
    bool HasFunctionCall,
    bool HasFunctionResponse,
    bool HasStandardContent)
{
    /// <summary>
    /// A user entry holding only function responses is not a prompt, so it never starts a turn.
    /// </summary>
    public bool IsUserPrompt =>
        string.Equals(Role, "user", StringComparison.OrdinalIgnoreCase) &&
        HasStandardContent &&
        !HasFunctionCall &&
        !HasFunctionResponse;
}

internal readonly record struct GeminiFunctionLink(string Name, string Id);
