/*
 * Immutable request records for team, group, grant, invitation and device transfer calls; every
 * one except AcceptInvitationRequest carries a long Revision.
 */
using System.ComponentModel.DataAnnotations;

namespace RC.Shared.Protocol;

public record TeamMemberRequest(long Revision, int MembershipId, bool IsManager);

public record GroupDeviceRequest(long Revision, string UniqueId);

public record BulkGroupDevicesRequest(long Revision, string[] UniqueIds, bool Remove);

/// <summary>
/// MembershipId, TeamId and DeviceGroupId can each be null, while UniqueId and Capabilities must be
/// supplied.
/// </summary>
public record CreateGrantRequest(long Revision, int? MembershipId, int? TeamId, string UniqueId, int? DeviceGroupId, DeviceCapability Capabilities);

/// <summary>
/// Email's attributes apply only when a DataAnnotations validator runs; a 257-character address
/// then fails.
/// </summary>
public record InvitationRequest(
    long Revision,
    [Required, EmailAddress, StringLength(256)] string Email,
    OrganizationRole Role,
    int[] TeamIds
);

public record AcceptInvitationRequest([Required, StringLength(128)] string Token);

public record TransferDeviceRequest(long Revision, string UniqueId, bool ConfirmAdministratorControl);

public record ReleaseDeviceRequest(long Revision, bool ConfirmRelease);
