using System;

namespace RC.Shared.Protocol;

/// <summary>
/// Capabilities granted to a device membership, as a bitmask. New capabilities must append values.
/// </summary>
[Flags]
public enum DeviceCapability : long
{
    None = 0,
    /// <summary>
    /// Each capability is one bit of a long, so there is room for 64; the next appended value would
    /// be 1L &lt;&lt; 13.
    /// </summary>
    ViewMetadata = 1L << 0,
    ConnectUnattended = 1L << 1,
    RemoteInput = 1L << 2,
    ClipboardRead = 1L << 3,
    ClipboardWrite = 1L << 4,
    FileUpload = 1L << 5,
    FileDownload = 1L << 6,
    Restart = 1L << 7,
    EditMetadata = 1L << 8,
    ConnectAttended = 1L << 9,
    Wake = 1L << 10,
    UpdateHost = 1L << 11,
    RemoveDevice = 1L << 12,
}

/// <summary>
/// Owner is 0, so a default value reads as Owner.
/// </summary>
public enum OrganizationRole
{
    Owner = 0,
    Admin = 1,
    Member = 2,
    Auditor = 3,
}

public enum MembershipState
{
    /// <summary>
    /// Active is 0, so a default value reads as Active.
    /// </summary>
    Active = 0,
    Suspended = 1,
    Removed = 2,
}
