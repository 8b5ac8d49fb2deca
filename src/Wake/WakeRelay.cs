namespace RC.Shared.Wake;

/// <summary>Relay candidate discovered on the machine that wants to wake another machine.</summary>
public sealed record WakeRelay(
    string Id,
    string Label,
    bool Eligible,
    string Reason);
