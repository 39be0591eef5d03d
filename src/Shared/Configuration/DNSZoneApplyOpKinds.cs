/*
 * Declares both the state and the type of a zone apply operation.
 */
namespace AlreLio.Shared.Configuration;

public enum DNSZoneApplyOpState { Pending = 0, InFlight = 1, Done = 2, Failed = 3 }
public enum DNSZoneApplyOpType { Add = 0, Remove = 1, UpdateTtl = 2 }
