namespace RC.Shared.Wake;

/// <summary>Bounded relay job sent to one eligible Agent for one target MAC address.</summary>
public sealed record WakeDispatch(
    Guid OperationId,
    Guid AttemptId,
    string TargetId,
    string Network,
    string Mac,
    string InterfaceId,
    string LocalAddress,
    int PrefixLength,
    DateTimeOffset ExpiresAt,
    int PacketCount = 3,
    int IntervalMilliseconds = 500,
    int Port = 9,
    int? OrganizationId = null);
