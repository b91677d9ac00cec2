/*
 * Exercises the chat screen, the new-conversation form and the persona manager against a real
 * vault and the services the App registers. Tests that need replies first make the tiny chat model
 * active with a 512-token context and a 24-token cap, load it, create one conversation and build a
 * ChatViewModel over it. RecordingGenerations wraps the registered generation service, so a test
 * can capture each request and hook a generation when it starts, for example to stop it at its
 * first delta. Assertions compare what the view models show with what the session's conversation,
 * persona and settings stores hold.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using BraroRa.App.Services;
using BraroRa.App.ViewModels;
using BraroRa.Core.Domain;
using BraroRa.Core.Inference;
using BraroRa.Core.Settings;
using BraroRa.Stubs.TinyGguf;

namespace BraroRa.App.Tests;

/// <summary>The chat, the new-conversation form and the persona screen over the App's registration and a real vault.</summary>
public sealed class ChatTests : VaultTestBase
{
    [AvaloniaFact]
    public async Task Sent_message_gets_a_stored_reply_that_is_there_after_reopening()
    {
        using var chat = await ChatWithModel();
        chat.Input = "Hello diary";
        // The reply streams in after the command returns, so the test waits until generation ends.
        await chat.SendCommand.ExecuteAsync(null);
        await Until(() => !chat.IsGenerating);

        var stored = Session.Conversations.GetMessages(Session.Conversations.GetAll()[0].Id);
        Assert.Equal([MessageRole.User, MessageRole.Assistant], stored.Select(m => m.Role));
        // Each bubble's Answer must match the stored content, in order.
        Assert.Equal(stored.Select(m => m.Content), chat.Messages.Select(m => m.Answer));
        // Reopening the file and building a new chat shows the texts come from storage, not from
        // the old view model.
        Reopen(VaultPath);
        using var reopened = Chat();
        Assert.Equal(stored.Select(m => m.Content), reopened.Messages.Select(m => m.Answer));
    }

    [AvaloniaFact]
    public async Task Stop_ends_the_reply_early_and_keeps_what_came()
    {
        // The recorder passes every call through to the real service, so the tiny model still
        // generates.
        var recorder = new RecordingGenerations(_services.GetRequiredService<IConversationGenerationService>());
        using var chat = await ChatWithModel(recorder);
        // A 400-token cap, saved through the panel, would allow a long reply, so only Stop can
        // explain a short one.
        chat.DraftMaxTokens = 400;
        chat.SavePanelCommand.Execute(null);
        // Stopped at the first piece, on the engine's thread, so the model's speed does not matter.
        recorder.Started = g => g.Delta += (_, _) => chat.StopCommand.Execute(null);
        chat.Input = "Tell me a long story";
        await chat.SendCommand.ExecuteAsync(null);
        await Until(() => !chat.IsGenerating);

        var reply = Session.Conversations.GetMessages(Session.Conversations.GetAll()[0].Id)[^1];
        Assert.Equal(MessageRole.Assistant, reply.Role);
        // The stored reply keeps what arrived before the stop: at least one character and at most
        // 40, far below what 400 tokens could give.
        Assert.InRange(reply.Content.Length, 1, 40);
    }

    [AvaloniaFact]
    public async Task Panel_overrides_reach_the_next_request_and_the_reloaded_model()
    {
        var recorder = new RecordingGenerations(_services.GetRequiredService<IConversationGenerationService>());
        using var chat = await ChatWithModel(recorder);
        (chat.DraftTemperature, chat.DraftMaxTokens, chat.DraftContextSize) = (0.2m, 8, 1024);
        // Reload applies the drafted context size to the engine, which ActiveContextSize confirms
        // below.
        await chat.ReloadModelCommand.ExecuteAsync(null);
        chat.Input = "Hello";
        await chat.SendCommand.ExecuteAsync(null);
        await Until(() => !chat.IsGenerating);

        var request = Assert.Single(recorder.Requests);
        // Top-p was never drafted, yet the request carries 0.9 alongside the two drafted values.
        Assert.Equal((0.2f, 0.9f, 8), (request.Temperature, request.TopP, request.MaxTokens));
        Assert.Equal(1024, Engine.ActiveContextSize);
        // Only the three drafted values are stored on the conversation; the expected settings set
        // nothing else.
        Assert.Equal(new ConversationSettings { Temperature = 0.2f, MaxTokens = 8, ContextSize = 1024 },
            Session.Conversations.GetAll()[0].Settings);
    }

    [AvaloniaFact]
    public async Task Bubble_is_remembered_referenced_and_deleted_after_its_confirm()
    {
        // Messages are written straight to the store, so the chat shows them as two bubbles
        // without any model.
        var day = Session.Conversations.Create("Day one", null, null);
        Session.Conversations.AddMessage(day.Id, MessageRole.User, "I adopted a cat named Miso.");
        Session.Conversations.AddMessage(day.Id, MessageRole.Assistant, "Congratulations!");
        using var chat = Chat();
        var (said, reply) = (chat.Messages[0], chat.Messages[1]);

        // Remember puts the bubble's exact text into the memory service.
        chat.RememberBubbleCommand.Execute(said);
        Assert.Contains(_services.GetRequiredService<IMemoryService>().GetAll(), m => m.Text == said.Answer);
        chat.ReferenceBubbleCommand.Execute(reply);
        // Referencing prefixes the input with the bubble's time label in brackets, followed by a
        // space.
        Assert.Equal($"[{reply.TimeLabel}] ", chat.Input);
        // Delete comes after the confirm step, which marks the bubble as confirming.
        chat.ConfirmDeleteBubbleCommand.Execute(reply);
        Assert.True(reply.IsConfirmingDelete);
        await chat.DeleteBubbleCommand.ExecuteAsync(reply);

        // Only the reply is gone, from the screen and from storage alike.
        Assert.Equal([said], chat.Messages);
        Assert.Single(Session.Conversations.GetMessages(day.Id));
        Assert.Equal("Entry deleted.", chat.DeleteStatus);
    }

    [AvaloniaFact]
    public void New_conversation_needs_a_title_saves_a_new_preset_and_skips_the_form_when_told()
    {
        // A saved persona gives the form a preset to pick.
        Session.Personas.Create("Coach", "You are a coach.");
        using var unlocked = _services.GetRequiredService<UnlockedViewModel>();
        unlocked.StartNewConversationCommand.Execute(null);
        var form = Assert.IsType<NewConversationViewModel>(unlocked.RightPane);
        // The picked preset supplies the persona text; renaming it and ticking SaveAsPreset adds a
        // second persona on create.
        form.SelectedPreset = form.Presets[0];
        form.PersonaName = "Mentor";
        form.SaveAsPreset = true;
        // Without a title, the create command is disabled and the blocker says why.
        Assert.Equal(("Give this conversation a title.", false), (form.Blocker, form.CreateCommand.CanExecute(null)));
        form.Title = "Monday";
        form.CreateCommand.Execute(null);

        Assert.IsType<ChatViewModel>(unlocked.RightPane);
        var created = Session.Conversations.GetAll()[0];
        Assert.Equal(("Monday", "Mentor", "You are a coach."), (created.Title, created.PersonaName, created.Persona));
        Assert.Equal(["Coach", "Mentor"], Session.Personas.GetAll().Select(p => p.Name).Order());
        // With the prompt turned off, a new conversation starts at once with a default title, here
        // "Conversation 2", since Monday already exists.
        Session.Settings.Save(Session.Settings.Get() with { PromptForPersonaOnNewConversation = false });
        unlocked.StartNewConversationCommand.Execute(null);
        Assert.Equal("Conversation 2", unlocked.SelectedConversation?.Title);
    }

    [AvaloniaFact]
    public void Personas_are_added_edited_and_deleted_after_a_confirm()
    {
        // Built directly over the host rather than taken from the provider.
        var personas = new PersonaManagerViewModel(_host);
        personas.NewName = "Coach";
        // Add needs a text as well as a name.
        Assert.False(personas.AddCommand.CanExecute(null));
        personas.NewText = "You are a coach.";
        personas.AddCommand.Execute(null);
        var item = Assert.Single(personas.Items);
        item.EditText = "You are a calm coach.";
        item.SaveCommand.Execute(null);
        Assert.Equal("You are a calm coach.", Assert.Single(Session.Personas.GetAll()).Text);

        // A profile whose default persona is this one, so the test can check that deleting the
        // persona clears the reference.
        Session.Settings.Save(Session.Settings.Get().WithProfile(new ModelProfile { ModelFileName = "m.gguf", DefaultPersonaId = item.Id }));
        item = personas.Items[0];
        item.ConfirmDeleteCommand.Execute(null);
        Assert.True(item.IsConfirmingDelete);
        item.DeleteCommand.Execute(null);
        Assert.Empty(Session.Personas.GetAll());
        Assert.Null(Session.Settings.Get().ProfileFor("m.gguf").DefaultPersonaId);
    }

    /// <summary>A chat on the tiny model: short replies, no distilling, so a test ends with its reply.</summary>
    private async Task<ChatViewModel> ChatWithModel(IConversationGenerationService? generations = null)
    {
        // Turning off AutoRememberFacts keeps fact distilling from running after a reply.
        var settings = Session.Settings.Get() with { ActiveModelFileName = TinyGgufWriter.ChatFileName, AutoRememberFacts = false };
        // The profile's 24-token cap keeps replies short; its 512-token context matches both the
        // LoadTinyModel argument and the context length written into the tiny file.
        Session.Settings.Save(settings.WithProfile(new ModelProfile { ModelFileName = TinyGgufWriter.ChatFileName, ContextSize = 512, MaxTokens = 24 }));
        await LoadTinyModel(512);
        Session.Conversations.Create("Day one", "You are kind.", "Friend");
        return Chat(generations);
    }

    /// <summary>
    /// Binds to the first conversation from GetAll, so tests that use it create only one
    /// conversation.
    /// </summary>
    private ChatViewModel Chat(IConversationGenerationService? generations = null) =>
        new(_host, Engine, _services.GetRequiredService<IMemoryService>(),
            generations ?? _services.GetRequiredService<IConversationGenerationService>(), Session.Conversations.GetAll()[0]);

    /// <summary>Passes everything to the App's own service and keeps the requests it was given.</summary>
    private sealed class RecordingGenerations(IConversationGenerationService inner) : IConversationGenerationService
    {
        public List<GenerationRequest> Requests { get; } = [];
        public Action<ConversationGeneration>? Started { get; set; }
        public ConversationGeneration Current(long conversationId) => inner.Current(conversationId);

        public ConversationGeneration Start(GenerationRequest request)
        {
            Requests.Add(request);
            var generation = inner.Start(request);
            // The hook runs after the inner service has started the generation and before the
            // caller gets it back.
            Started?.Invoke(generation);
            return generation;
        }

        public void Stop(long conversationId) => inner.Stop(conversationId);
    }
}
