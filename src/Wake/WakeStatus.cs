namespace RC.Shared.Wake;

/// <summary>Observable state of a wake operation reported by the server or local owner machine.</summary>
public sealed record WakeStatus(
    Guid Id,
    string TargetId,
    string State,
    string Code,
    DateTimeOffset CreatedAt,
    DateTimeOffset Deadline,
    int Attempts,
    bool Terminal);
