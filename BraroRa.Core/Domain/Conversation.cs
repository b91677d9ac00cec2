using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BraroRa.Core.Domain
{
    /// <summary>
    /// Conversation entity. Tracks both the original creation persona ("Persona") and any per-conversation
    /// overrides ("PersonaName", "Settings").
    /// </summary>
    public sealed class Conversation : INotifyPropertyChanged
    {
        private string _title = "";
        private DateTimeOffset _updatedUtc;
        private string? _persona;
        private string? _personaName;
        private ConversationSettings? _settings;

        /// <summary>
        /// Id and CreatedUtc are init-only and never raise PropertyChanged.
        /// </summary>
        public long Id { get; init; }

        /// <summary>
        /// Conversation title. Raises <see cref="INotifyPropertyChanged.PropertyChanged"/> so bindings
        /// refresh when an existing conversation is renamed.
        /// </summary>
        public required string Title
        {
            get => _title;
            set => Set(ref _title, value);
        }

        public DateTimeOffset CreatedUtc { get; init; }

        public DateTimeOffset UpdatedUtc
        {
            get => _updatedUtc;
            set => Set(ref _updatedUtc, value);
        }

        /// <summary>
        /// Persona id the conversation was originally started with.
        /// </summary>
        public string? Persona
        {
            get => _persona;
            set => Set(ref _persona, value);
        }

        /// <summary>
        /// Per-conversation persona override. Null when no override is applied.
        /// </summary>
        public string? PersonaName
        {
            get => _personaName;
            set => Set(ref _personaName, value);
        }

        /// <summary>
        /// Per-conversation model setting overrides for this conversation only.
        /// </summary>
        public ConversationSettings? Settings
        {
            get => _settings;
            set => Set(ref _settings, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Shared setter for the mutable properties. CallerMemberName supplies the calling
        /// property's name, so listeners receive "Title", "Settings" and so on.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // No event fires when the value is equal. Settings is a record compared by value, and
            // two DateTimeOffset values for the same instant count as equal.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            // Raised after the field is written so handlers read the new value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
