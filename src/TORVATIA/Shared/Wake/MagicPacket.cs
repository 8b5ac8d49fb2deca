using System.Linq;using System.Net;using System.Net.Sockets;
namespace TORVATIA.Shared.Wake;
public static class MagicPacket{public static string NormalizeMac(string mac){ArgumentNullException.ThrowIfNull(mac);
var text=mac;if(mac.Length==17){var separator=mac[2];if((separator!='-'&&separator!=':')||Enumerable.Range(0,5).Any(i=>mac[i*3+2]!=separator))throw new ArgumentException("Invalid MAC notation.");text=mac.Replace(separator.ToString(),"");}
if(text.Length!=12||text.Any(c=>!Uri.IsHexDigit(c)))throw new ArgumentException("Invalid MAC.");
var bytes=Convert.FromHexString(text);if((bytes[0]&1)!=0||bytes.All(b=>b==0))throw new ArgumentException("A unicast nonzero MAC is required.");
return string.Join(":",bytes.Select(b=>b.ToString("X2")));}
/// <summary>
/// The packet is six 0xFF bytes, then sixteen copies of the MAC: 6 + 16*6 = 102 bytes.
/// </summary>
public static byte[] Build(string mac){var bytes=Convert.FromHexString(NormalizeMac(mac).Replace(":",""));var packet=new byte[102];Array.Fill(packet,(byte)0xff,0,6);
for(var i=0;i<16;i++)bytes.CopyTo(packet,6+i*6);return packet;}
public static IPAddress Broadcast(string address,int prefix){
if(prefix<1||prefix>30||!IPAddress.TryParse(address,out var ip)||ip.AddressFamily!=AddressFamily.InterNetwork)
throw new ArgumentException("A connected IPv4 subnet with prefix 1–30 is required.");
var b=ip.GetAddressBytes();var value=(uint)b[0]<<24|(uint)b[1]<<16|(uint)b[2]<<8|b[3];
var mask=uint.MaxValue<<32-prefix;var broadcast=value|~mask;
// Rejects multicast, zero and loopback first octets, and hosts equal to the network or broadcast
// address.
if(broadcast==uint.MaxValue||b[0] is >=224 or 0 or 127||value==(value&mask)||value==broadcast)throw new ArgumentException("A usable local IPv4 address and directed broadcast are required.");
return new IPAddress(new byte[]{(byte)(broadcast>>24),(byte)(broadcast>>16),(byte)(broadcast>>8),(byte)broadcast});}
/// <summary>
/// Any address Broadcast rejects counts as a different subnet instead of throwing.
/// </summary>
public static bool SameSubnet(WakeAddress a,WakeAddress b){try{return a.PrefixLength==b.PrefixLength&&Broadcast(a.Address,a.PrefixLength).Equals(Broadcast(b.Address,b.PrefixLength));}
catch(ArgumentException){return false;}}}
