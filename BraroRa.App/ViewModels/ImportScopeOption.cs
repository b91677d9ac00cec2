namespace BraroRa.App.ViewModels;

/// <summary>A conversation offered as the scope of a memory; pickers show <see cref="Display"/>.</summary>
public sealed record ImportScopeOption(long ConversationId, string Display);
