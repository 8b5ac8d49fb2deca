using System;

namespace RC.Shared.Protocol;

/// <summary>
/// Each member is a single bit of a long, so combinations are bitwise ORs. For example,
/// ConnectUnattended | RemoteInput = 2 | 4 = 6. Bits 0–13 are in use, and the long base leaves room
/// up to bit 63. HasFlag(None) is always true because None is 0.
/// </summary>
[Flags]
public enum DeviceCapability : long
{
    /// <summary>Empty set.</summary>
    None              = 0,

    /// <summary>See device card + online state + last seen. Cannot initiate connections.</summary>
    ViewMetadata      = 1L << 0,    // value 1

    /// <summary>Originate unattended sessions to this device.</summary>
    ConnectUnattended = 1L << 1,    // value 2

    /// <summary>Send mouse and keyboard events. Independent of <see cref="ConnectUnattended"/>.</summary>
    RemoteInput       = 1L << 2,    // value 4

    /// <summary>Receive clipboard contents from this device.</summary>
    ClipboardRead     = 1L << 3,    // value 8

    /// <summary>Push clipboard contents to this device.</summary>
    ClipboardWrite    = 1L << 4,    // value 16

    /// <summary>Upload files to this device.</summary>
    FileUpload        = 1L << 5,    // value 32

    /// <summary>Download files from this device.</summary>
    FileDownload      = 1L << 6,    // value 64

    /// <summary>Reboot or shut down this device.</summary>
    Restart           = 1L << 7,    // value 128

    /// <summary>Rename, re-group, or retag the device.</summary>
    EditMetadata      = 1L << 8,    // value 256

    /// <summary>Originate attended sessions to this device.</summary>
    ConnectAttended   = 1L << 9,    // value 512

    /// <summary>Wake this device.</summary>
    Wake              = 1L << 10,   // value 1024

    /// <summary>Push an agent update to this device.</summary>
    UpdateHost        = 1L << 11,   // value 2048

    /// <summary>Remove the device record from the org.</summary>
    RemoveDevice      = 1L << 12,   // value 4096

    /// <summary>Request recording for sessions to this device.</summary>
    Record            = 1L << 13,   // value 8192
}

/// <summary>
/// Active is 0, so an unset MembershipState reads as Active.
/// </summary>
public enum MembershipState
{
    /// <summary>Normal operating state.</summary>
    Active    = 0,

    /// <summary>Temporary disablement.</summary>
    Suspended = 1,

    /// <summary>Removed from the active inventory.</summary>
    Removed   = 2,
}

/// <summary>
/// Owner is 0, so a default-initialized OrganizationRole reads as Owner.
/// </summary>
public enum OrganizationRole
{
    Owner   = 0,
    Admin   = 1,
    Member  = 2,
    Auditor = 3,
}
