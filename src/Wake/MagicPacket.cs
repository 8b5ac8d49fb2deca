/*
 * Checks MAC strings and IPv4 subnets for Wake-on-LAN, builds the magic packet and works out
 * directed broadcast addresses. Build normalizes its input through NormalizeMac, and SameSubnet
 * turns Broadcast's validation exceptions into false.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace RC.Shared.Wake;

public static class MagicPacket
{
public static string NormalizeMac(string mac)
{
ArgumentNullException.ThrowIfNull(mac);
var value=mac;
// A 17-character MAC must repeat the separator found at index 2 at indexes 2, 5, 8, 11 and 14, so
// mixed separators are rejected.
if(mac.Length is 17 && (mac[2] is not ('-' or ':') || Enumerable.Range(0,5).Any(i=>mac[i*3+2]!=mac[2])))throw new ArgumentException("Invalid MAC notation.");
if(mac.Length==17) value=mac.Replace(mac[2].ToString(),"");
if(value.Length!=12||value.Any(c=>!Uri.IsHexDigit(c)))throw new ArgumentException("Invalid MAC.");
var b=Convert.FromHexString(value);
// A set low bit in the first octet marks a group address.
if((b[0]&1)!=0||b.All(x=>x==0))throw new ArgumentException("A unicast nonzero MAC is required.");
return string.Join(":",b.Select(x=>x.ToString("X2")));
}
public static byte[] Build(string mac)
{
var target=Convert.FromHexString(NormalizeMac(mac).Replace(":",""));
// Six 0xFF bytes followed by sixteen copies of the six-byte MAC gives 6 + 16 × 6 = 102 bytes.
var packet=new byte[102];
Array.Fill<byte>(packet,255,0,6);
for(var i=0;i<16;i++) target.CopyTo(packet,6+i*6);
return packet;
}
public static IPAddress Broadcast(string address,int prefix)
{
if(prefix is<1 or>30||!IPAddress.TryParse(address,out var ip)||ip.AddressFamily!=AddressFamily.InterNetwork)throw new ArgumentException("A connected IPv4 subnet with prefix 1–30 is required.");
var b=ip.GetAddressBytes();
var a=(uint)b[0]<<24|(uint)b[1]<<16|(uint)b[2]<<8|b[3];
var mask=uint.MaxValue<<32-prefix;
var broadcast=a|~mask;
// Rejects first octets 0, 127 and 224 or above, and host addresses equal to the network or
// broadcast address.
if(broadcast==uint.MaxValue||b[0] is>=224 or 0 or 127||a==(a&mask)||a==broadcast)throw new ArgumentException("A usable local IPv4 address and directed broadcast are required.");
return new IPAddress(new[]{(byte)(broadcast>>24),(byte)(broadcast>>16),(byte)(broadcast>>8),(byte)broadcast});
}
public static bool SameSubnet(WakeAddress a,WakeAddress b)
{
try{return a.PrefixLength==b.PrefixLength&&Broadcast(a.Address,a.PrefixLength).Equals(Broadcast(b.Address,b.PrefixLength));}
catch(ArgumentException){return false;}
}
}
