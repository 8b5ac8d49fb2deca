/*
 * Immutable records that carry organization data over the protocol: workspace listings, paged
 * results, and requests to create, rename, reconfigure, change members and transfer ownership,
 * most of which include a Revision number.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace RC.Shared.Protocol;

public record WorkspaceDto(int? OrganizationId, string Name, OrganizationRole? Role, bool RequiresMfa, long Revision);
public record OrganizationPage<T>(IReadOnlyList<T> Items, int Page, int PageSize, int TotalCount);
/// <summary>
/// Names must be 1 to 120 characters long.
/// </summary>
public record CreateOrganizationRequest([Required, StringLength(120, MinimumLength = 1)] string Name);
public record OrganizationMutation(long Revision);
public record UpdateOrganizationRequest(long Revision, [Required, StringLength(120)] string Name, bool RequireMfa);
public record UpdateMemberRequest(long Revision, OrganizationRole Role, MembershipState State);
public record TransferOwnerRequest(long Revision, int MembershipId);
/// <summary>
/// A null Description passes validation; when given, it is capped at 1000 characters.
/// </summary>
public record NamedOrganizationRequest(long Revision, [Required, StringLength(120)] string Name, [StringLength(1000)] string? Description);
