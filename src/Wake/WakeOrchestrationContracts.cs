using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;
using System.Text.Json;
namespace RC.Shared.Wake;
public sealed record WakeAcknowledgement(Guid OperationId,Guid AttemptId,string Code,int PacketCount);
public sealed record LocalWakeRule(string Network,string InterfaceId,string TargetId,string Mac);
