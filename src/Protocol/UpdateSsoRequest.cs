/*
 * Request records for changing SSO settings, each pairing a Revision with its payload;
 * data-annotation attributes mark required fields and cap string lengths for validation.
 */
using System.ComponentModel.DataAnnotations;

namespace RC.Shared.Protocol;

/// <summary>Full SSO configuration save, carrying the revision it was based on.</summary>
public record UpdateSsoRequest(
    long Revision, bool Enabled,
    [Required, StringLength(512)]  string Issuer,
    [Required, StringLength(256)]  string ClientId,
    string? ClientSecret,
    OrganizationRole DefaultRole, bool Enforced, bool AcceptProviderMfa,
    [StringLength(64)] string GroupsClaim,
    int SessionMinutes,
    bool JustInTimeProvisioning);

/// <summary>
/// Domain is capped at 253 characters, the maximum length of a DNS name.
/// </summary>
public record SsoDomainRequest(long Revision,
    [Required, StringLength(253)] string Domain);

/// <summary>
/// TeamId and Role are both nullable, so a mapping may set either, both or neither.
/// </summary>
public record SsoGroupMappingRequest(long Revision,
    [Required, StringLength(256)] string ClaimValue,
    int? TeamId, OrganizationRole? Role);
