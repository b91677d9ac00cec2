using BraroRa.Core.Domain;
using BraroRa.Core.Inference;

namespace BraroRa.App.Services;

/// <summary>
/// Runs at most one reply per conversation, independent of any open chat view: the reply streams
/// from the engine into its <see cref="ConversationGeneration"/>, is stored and indexed when done,
/// and is then distilled and summarised as the vault's settings say.
/// </summary>
public sealed class ConversationGenerationService : IConversationGenerationService
{
    private readonly IInferenceService _engine;
    private readonly IVaultSessionHost _host;
    private readonly IMemoryService _memory;
    private readonly Dictionary<long, (ConversationGeneration Generation, CancellationTokenSource Cts)> _running = new();
    // One engine user at a time: a reply waits for the previous reply's distilling and summary.
    private readonly SemaphoreSlim _engineGate = new(1, 1);

    public ConversationGenerationService(IInferenceService engine, IVaultSessionHost host, IMemoryService memory)
    {
        _engine = engine;
        _host = host;
        _memory = memory;
    }

    /// <summary>The running generation, or a finished empty one when none runs.</summary>
    public ConversationGeneration Current(long conversationId)
    {
        lock (_running)
            return _running.TryGetValue(conversationId, out var run)
                ? run.Generation
                : new ConversationGeneration(conversationId) { IsRunning = false };
    }

    /// <summary>A conversation already replying keeps its reply; that one is returned.</summary>
    public ConversationGeneration Start(GenerationRequest request)
    {
        ConversationGeneration generation;
        CancellationTokenSource cts;
        lock (_running)
        {
            if (_running.TryGetValue(request.ConversationId, out var run)) return run.Generation;
            generation = new ConversationGeneration(request.ConversationId);
            cts = CancellationTokenSource.CreateLinkedTokenSource(_host.SessionToken);
            _running[request.ConversationId] = (generation, cts);
        }
        _ = Task.Run(() => RunAsync(request, generation, cts));
        return generation;
    }

    public void Stop(long conversationId)
    {
        lock (_running)
            if (_running.TryGetValue(conversationId, out var run)) run.Cts.Cancel();
    }

    private async Task RunAsync(GenerationRequest request, ConversationGeneration generation, CancellationTokenSource cts)
    {
        var session = _host.Current;
        await _engineGate.WaitAsync();
        try
        {
            var split = new ThinkSplitter();
            try
            {
                await foreach (var piece in _engine.GenerateAsync(request, cts.Token))
                {
                    var (reasoning, answer) = split.Add(piece);
                    generation.Append(reasoning, answer);
                }
            }
            catch (Exception)
            {
                // Stopped, locked or failed: whatever arrived so far is kept as the reply.
            }
            var (lastReasoning, lastAnswer) = split.Flush();
            generation.Append(lastReasoning, lastAnswer);

            var (r, a) = generation.TextSoFar;
            if (session is { IsLocked: false } && (a.Trim().Length > 0 || r.Trim().Length > 0))
            {
                try
                {
                    var saved = session.Conversations.AddMessage(request.ConversationId, MessageRole.Assistant, a.Trim(),
                        r.Trim().Length > 0 ? r.Trim() : null);
                    _memory.IndexTurn(request.ConversationId, saved.Id, MessageRole.Assistant, saved.Content);
                    generation.Saved = saved;
                }
                catch (Exception)
                {
                    // Locked mid-store: the reply is not kept, as nothing else of the session is.
                }
            }
            lock (_running) _running.Remove(request.ConversationId);
            generation.IsRunning = false;
            generation.Finish();
            cts.Dispose();

            if (generation.Saved is null || session is not { IsLocked: false }) return;
            try
            {
                // The memory layer distils only when the vault's AutoRememberFacts is on.
                await _memory.DistillAsync(request.ConversationId, _host.SessionToken);
                // A summary is needed once the history outgrows about half the window, the share the
                // chat gives the history word for word.
                var chars = session.Conversations.GetMessages(request.ConversationId).Sum(m => m.Content.Length);
                if (chars / 4 > _engine.ActiveContextSize / 2)
                    await _memory.UpdateConversationSummaryAsync(request.ConversationId, _host.SessionToken);
            }
            catch (Exception)
            {
                // Distilling and summarising are best effort; the reply is stored either way.
            }
        }
        finally
        {
            _engineGate.Release();
        }
    }

    /// <summary>
    /// Sends text inside the model's think tags to reasoning and the rest to the answer. A tag cut
    /// between two pieces is held back until the next piece shows what it is.
    /// </summary>
    private sealed class ThinkSplitter
    {
        private const string Open = "<think>", Close = "</think>";
        private string _pending = "";
        private bool _thinking;

        public (string Reasoning, string Answer) Add(string piece)
        {
            _pending += piece;
            string reasoning = "", answer = "";
            while (true)
            {
                var tag = _thinking ? Close : Open;
                var at = _pending.IndexOf(tag, StringComparison.Ordinal);
                // Keep back the longest tail that could still start the tag.
                var keep = at >= 0 ? 0 : Enumerable.Range(1, Math.Min(tag.Length - 1, _pending.Length))
                    .LastOrDefault(n => tag.StartsWith(_pending[^n..], StringComparison.Ordinal));
                var text = at >= 0 ? _pending[..at] : _pending[..^keep];
                if (_thinking) reasoning += text; else answer += text;
                if (at < 0)
                {
                    _pending = _pending[^keep..];
                    return (reasoning, answer);
                }
                _pending = _pending[(at + tag.Length)..];
                _thinking = !_thinking;
            }
        }

        public (string Reasoning, string Answer) Flush()
        {
            var rest = _pending;
            _pending = "";
            return _thinking ? (rest, "") : ("", rest);
        }
    }
}
