/*
 * Declares immutable record types that carry organization permission, consent, enrollment, access
 * and session-authorization data. They hold values only, with generated value equality and no
 * behavior of their own.
 */
using System;
using System.Collections.Generic;

namespace RC.Shared.Protocol;

public record OrganizationSupportPermissionRequest(long Revision, bool Allowed);
public record OrganizationConsentRequest(string RequestId, string Operator, string Organization, DateTimeOffset ExpiresAt);
public record OrganizationEnrollmentRequest(long Revision, int[] GroupIds, int UsageLimit, int LifetimeHours);
public record GrantSourceDto(int GrantId, int? TeamId, int? DeviceGroupId, DeviceCapability Capabilities);
public record EffectiveAccessDto(DeviceCapability Capabilities, IReadOnlyList<GrantSourceDto> Sources, IReadOnlyList<string> Restrictions);
/// <summary>
/// The last four parameters have defaults, so callers may pass only the first seven. That yields a
/// 10-second lifetime, protocol version 1, an unattended session and no operator display name.
/// </summary>
public record OrganizationSessionAuthorization(
    string SessionId,
    int ActorId,
    int OrganizationId,
    string UniqueId,
    long OwnershipGeneration,
    long AuthorizationRevision,
    DeviceCapability Capabilities,
    int LifetimeSeconds = 10,
    int ProtocolVersion = 1,
    bool Attended = false,
    string? OperatorDisplayName = null);
