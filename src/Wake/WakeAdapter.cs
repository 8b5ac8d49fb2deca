/*
 * Immutable data records: adapters with link state and addresses, an inventory grouping them, a
 * configuration naming adapter ids on a network, and a request keyed for idempotency.
 */
namespace RC.Shared.Wake;
public sealed record WakeAddress(string Address,int PrefixLength);
/// <summary>
/// Label joins MAC, id and link state with middle dots, so a down adapter reads "mac · id · link
/// down".
/// </summary>
public sealed record WakeAdapter(string Id,string Mac,string Type,bool Up,WakeAddress[] Addresses,
string Evidence="Unknown: firmware, power states and NIC configuration require inspection")
{public string Label=>$"{Mac} · {Id} · {(Up?"link up":"link down")}";}
public sealed record WakeInventory(int Version,bool Sender,WakeAdapter[]Adapters,
DateTimeOffset? ObservedAt=null);
public sealed record WakeConfiguration(string Network,string[] AdapterIds,bool RelayAllowed,
long? Revision=null);
public sealed record WakeRequest(string IdempotencyKey,string? RelayId=null);
