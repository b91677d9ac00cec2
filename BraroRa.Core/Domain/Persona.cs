namespace BraroRa.Core.Domain;

/// <summary>A saved persona: a name and the system prompt it stands for.</summary>
public sealed record Persona(long Id, string Name, string Text, DateTimeOffset CreatedUtc);
