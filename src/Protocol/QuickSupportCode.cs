using System;

namespace RC.Shared.Protocol;

/// <summary>One-time support code with its expiry.</summary>
public record QuickSupportCode(string Code, DateTimeOffset ExpiresAt, int ProtocolVersion = 1);

/// <summary>Technician-created support request with its expiry.</summary>
public record QuickSupportRequest(string RequestId, string TechnicianEmail, DateTimeOffset ExpiresAt);

/// <summary>Consent options for a support session; clipboard and file
/// access are both off by default.</summary>
public record QuickSupportConsent(
    int ProtocolVersion = 2,
    bool Clipboard = false,
    bool Files = false);
