/*
 * Record shapes for wake acknowledgements and local wake rules.
 */
namespace RC.Shared.Wake;
public sealed record WakeAcknowledgement(Guid OperationId,Guid AttemptId,string Code,int PacketCount);
public sealed record LocalWakeRule(string Network,string InterfaceId,string TargetId,string Mac);
