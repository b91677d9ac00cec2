using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraroRa.Core.Domain
{
    /// <summary>
    /// Per-conversation inference and model load setting overrides.
    ///
    /// Values are nullable so a conversation can override any subset of the app-level settings while
    /// preserving the rest.
    /// </summary>
    public sealed record ConversationSettings
    {
        public float? Temperature { get; init; }
        public float? TopP { get; init; }
        public int? MaxTokens { get; init; }
        public float? RepeatPenalty { get; init; }
        public int? ContextSize { get; init; }
        public int? GpuLayerCount { get; init; }

        /// <summary>
        /// True only when every override is null, so every app-level setting applies unchanged. It
        /// is computed from the other properties, so it is left out of JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty =>
            Temperature == null &&
            TopP == null &&
            MaxTokens == null &&
            RepeatPenalty == null &&
            ContextSize == null &&
            GpuLayerCount == null;
    }
}
