namespace RC.Shared.Wake;

/// <summary>Local readiness of a machine to originate an Agent wake relay.</summary>
public sealed record WakeReadiness(
    string Code,
    string Explanation,
    WakeConfiguration Configuration,
    WakeAdapter[] Adapters,
    WakeRelay[] Relays,
    WakeStatus ActiveOperation,
    DateTimeOffset? ObservedAt = null);
