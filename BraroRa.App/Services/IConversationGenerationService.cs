/*
 * Contract for starting, looking up and stopping text generation, keyed by conversation id.
 */
using BraroRa.Core.Inference;

namespace BraroRa.App.Services;

public interface IConversationGenerationService
{
    ConversationGeneration Current(long conversationId);
    ConversationGeneration Start(GenerationRequest request);
    void Stop(long conversationId);
}
