/*
 * Declares immutable record types used as protocol messages, each carrying its data as positional
 * properties with optional parameters given defaults.
 */
namespace RC.Shared.Protocol;

public record ClientTokenMessage(string Token);
public record TrialExpiredMessage();
/// <summary>
/// Every capability flag defaults to false and QuickSupport to null when omitted.
/// </summary>
public record HostConfigMessage(
    long MaxFileSizeBytes,
    bool SupportsRestart = false,
    QuickSupportConsent? QuickSupport = null,
    bool SupportsChunkCompression = false,
    bool SupportsH264 = false,
    bool SupportsResumableTransfer = false);
public record ScreenVideoRequestMessage(
    bool Enabled,
    int Epoch = 0,
    bool KeyFrame = false,
    int Bitrate = 4_000_000,
    bool Repair = false);
public record ScreenVideoStatusMessage(
    bool Enabled,
    int Epoch,
    int Width = 0,
    int Height = 0,
    bool Hardware = false,
    string? Reason = null);
public record SessionRecordingNoticeMessage(bool Recording, string? Reason = null);

/// <summary>
/// Record equality compares Data by array reference, so two chunks with identical bytes in
/// different arrays are unequal.
/// </summary>
public record AudioChunkMessage(byte[] Data);
public record FileBrowseRequestMessage(string RequestId, string Path);
