using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;
using System.Text.Json;
namespace RC.Shared.Wake;
public sealed record WakeAcknowledgement(Guid OperationId,Guid AttemptId,string Code,int PacketCount);
public sealed record LocalWakeRule(string Network,string InterfaceId,string TargetId,string Mac);
public sealed class WakeRelaySender(
 Func<WakeAdapter[]>? inventory=null,
 Func<LocalWakeRule[]>? policy=null,
 TimeProvider? time=null,
 Func<WakeDispatch,CancellationToken,Task<int>>? transport=null ):IDisposable{
 private readonly Func<WakeAdapter[]> inventory=inventory??CollectAdapters; private readonly Func<LocalWakeRule[]> policy=policy??ReadLocalPolicy; private readonly TimeProvider time=time??TimeProvider.System; private readonly Func<WakeDispatch,CancellationToken,Task<int>> transport=transport??SendUdpAsync;
 public static LocalWakeRule[] ReadLocalPolicy(){ var path=Environment.GetEnvironmentVariable("RC_WOL_POLICY"); if(string.IsNullOrWhiteSpace(path))return []; var info=new FileInfo(path); if(info.Length>65536)throw new InvalidDataException("Wake policy exceeds limit."); var rules=JsonSerializer.Deserialize<LocalWakeRule[]>(File.ReadAllText(path))??[]; return rules.Length is>128?throw new InvalidDataException("Wake policy exceeds limit."):rules; }
 private readonly SemaphoreSlim gate=new(1,1); private readonly Dictionary<Guid,DateTimeOffset> seen=[];
 public WakeInventory Report()=>new(1,policy().Length>0,inventory(),time.GetUtcNow());
 public async Task<WakeAcknowledgement> ExecuteAsync(WakeDispatch command,CancellationToken cancellationToken){ command.Validate(time);
  await gate.WaitAsync(cancellationToken); try{
   var now=time.GetUtcNow(); foreach(var k in seen.Where(p=>p.Value<=now).Select(p=>p.Key).ToArray())seen.Remove(k);
   if(seen.ContainsKey(command.OperationId))return new(command.OperationId,command.AttemptId,"DUPLICATE",0);
   if(!policy().Any(r=>r.Network==command.Network&&r.InterfaceId==command.InterfaceId&&r.TargetId==command.TargetId&&MagicPacket.NormalizeMac(r.Mac)==command.Mac))throw new InvalidOperationException("Relay policy rejected the target interface or MAC binding.");
   if(!inventory().Any(a=>a.Id==command.InterfaceId&&a.Up))return new(command.OperationId,command.AttemptId,"NO_LINK",0);
   var count=await transport(command,cancellationToken); seen[command.OperationId]=command.ExpiresAt!.Value; return new(command.OperationId,command.AttemptId,"SENT",count);
  }catch(PacketDeliveryException ex){
   var now=time.GetUtcNow(); foreach(var k in seen.Where(p=>p.Value<=now).Select(p=>p.Key).ToArray())seen.Remove(k);
   if(ex.Count>0)seen[command.OperationId]=command.ExpiresAt!.Value; return new(command.OperationId,command.AttemptId,ex.Cancelled?"CANCELLED":"PACKET_FAILED",ex.Count);
  }finally{gate.Release();}}
 public static WakeAdapter[] CollectAdapters()=>NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.NetworkInterfaceType==NetworkInterfaceType.Ethernet&&((Environment.GetEnvironmentVariable("RC_WOL_ADAPTER_IDS")??"").Split(',').Contains(n.Id)||!new[]{"virtual","vpn","tap","tun","veth","docker","bridge","hyper-v"}.Any(s=>(n.Name+" "+n.Description).Contains(s,StringComparison.OrdinalIgnoreCase)))).Take(16).Select(n=>{
  var raw=n.GetPhysicalAddress().ToString();
  string normalized;
  try{ normalized=MagicPacket.NormalizeMac(raw); }catch(ArgumentException){ return null; }
  return new WakeAdapter(n.Id,normalized,"Ethernet",n.OperationalStatus==OperationalStatus.Up,n.GetIPProperties().UnicastAddresses.Where(a=>a.Address.AddressFamily==AddressFamily.InterNetwork&&!IPAddress.IsLoopback(a.Address)).Take(8).Select(a=>new WakeAddress(a.Address.ToString(),a.PrefixLength)).ToArray(),"Unknown: firmware, power states and NIC configuration require inspection");}).OfType<WakeAdapter>().ToArray();
 private static async Task<int> SendUdpAsync(WakeDispatch command,CancellationToken cancellationToken){ using var socket=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp); socket.EnableBroadcast=true; socket.Bind(new IPEndPoint(IPAddress.Parse(command.LocalAddress),0)); var endpoint=new IPEndPoint(MagicPacket.Broadcast(command.LocalAddress,command.PrefixLength),command.Port); var packet=MagicPacket.Build(command.Mac); var sent=0; try{for(var i=0;i<command.PacketCount;i++){cancellationToken.ThrowIfCancellationRequested(); await socket.SendToAsync(packet.AsMemory(),SocketFlags.None,endpoint,cancellationToken);sent++;if(i+1<command.PacketCount)await Task.Delay(command.IntervalMilliseconds,cancellationToken);}}catch(Exception ex) when(ex is SocketException or OperationCanceledException){throw new PacketDeliveryException(sent,ex is OperationCanceledException);} return sent; }
 private sealed class PacketDeliveryException(int count,bool cancelled):Exception{public int Count{get;} = count;public bool Cancelled{get;}=cancelled;}
 public void Dispose()=>gate.Dispose();
}
