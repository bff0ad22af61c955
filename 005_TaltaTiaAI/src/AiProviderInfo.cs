namespace TaltaTia.AI;

/// <summary>The endpoint a provider serves, with a friendly name for the UI.</summary>
public sealed record AiProviderInfo(string Name, string Protocol, Uri Endpoint, string DefaultModel, bool IsLocal);
