/*
 * Immutable records carry a TURN configuration request (an ID plus refresh token) and its
 * response: ICE servers, transport policy and expiry.
 */
using System;
using System.Collections.Generic;

namespace RC.Shared.Protocol;

public record TurnConfigResponse(
    IReadOnlyList<TurnIceServer> IceServers,
    string IceTransportPolicy,
    DateTimeOffset ExpiresAt
);

public record HostTurnConfigRequest(
    string UniqueId,
    string RefreshToken
);
