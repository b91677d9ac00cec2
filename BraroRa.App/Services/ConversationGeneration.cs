namespace BraroRa.App.Services;

using BraroRa.Core.Domain;

/// <summary>
/// A backend generation that is in flight for one conversation. Subscribers (each open chat
/// view) receive token deltas and the completion event.
/// </summary>
public sealed class ConversationGeneration
{
    private readonly object _lock = new();
    private string _reasoning = "";
    private string _answer = "";

    internal ConversationGeneration(long conversationId)
    {
        ConversationId = conversationId;
    }

    public long ConversationId { get; }

    public bool IsRunning { get; internal set; } = true;

    public Message? Saved { get; internal set; }

    /// <summary>Raised whenever new text arrives.</summary>
    public event Action<string, string>? Delta;

    /// <summary>Raised once the generation has finished (any outcome).</summary>
    public event Action? Completed;

    public (string Reasoning, string Answer) TextSoFar
    {
        // Reads both strings under the lock so the pair always matches; a view never sees
        // reasoning from one delta with the answer of another.
        get { lock (_lock) return (_reasoning, _answer); }
    }

    /// <summary>
    /// Only the new pieces are passed to Delta; subscribers that join late should start from
    /// TextSoFar.
    /// </summary>
    internal void Append(string reasoning, string answer)
    {
        lock (_lock)
        {
            _reasoning += reasoning;
            _answer += answer;
        }
        // Raised outside the lock so a slow subscriber cannot block readers of TextSoFar; handlers
        // run on the appending thread.
        Delta?.Invoke(reasoning, answer);
    }

    internal void Finish() => Completed?.Invoke();
}
