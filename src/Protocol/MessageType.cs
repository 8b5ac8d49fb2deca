namespace RC.Shared.Protocol;

/// <summary>
/// All message kinds exchanged between viewer and host.
///
/// IMPORTANT: values are part of the wire format. Append new entries,
/// never reorder or repurpose existing ones.
/// </summary>
public enum MessageType
{
    // ----- Connection lifecycle -----
    ConnectionRequest = 0,
    AuthChallenge = 1,
    AuthResponse = 2,
    AuthResult = 3,
    SdpOffer = 4,
    SdpAnswer = 5,
    IceCandidate = 6,
    ConnectionClosed = 7,

    // ----- Input (viewer → host) -----
    MouseMove = 8,
    MouseButton = 9,
    MouseScroll = 10,
    KeyEvent = 11,

    // ----- Clipboard -----
    ClipboardText = 12,
    ClipboardData = 13,

    // ----- File transfer -----
    FileChunkHeader = 14,
    FileChunk = 15,
    FileChunkAck = 16,

    // ----- Monitor / display management -----
    MonitorList = 17,
    MonitorSelect = 18,

    // ----- Remote frames -----
    FrameTile = 19,
    FullFrame = 20,
    FrameAck = 21,

    // ----- Cursor -----
    CursorChange = 22,
    /// <summary>
    /// These three are file-transfer codes despite the cursor heading above.
    /// </summary>
    FileTransferComplete = 23,
    FileTransferError = 24,
    FileTransferCancel = 25,

    // Host configuration (viewer -> host)
    HostConfig = 28,

    // Host audio
    AudioChunk = 29,
    AudioMute = 30,
    AudioUnmute = 31,

    // Input lockdown
    InputLock = 32,
    InputUnlock = 33,

    // File browsing
    FileBrowseRequest = 34,
    FileBrowseResponse = 35,
    FileDriveListRequest = 36,
    FileDriveListResponse = 37,
    /// <summary>
    /// Declaration order differs from numeric order here. Only the explicit values travel on the
    /// wire, so keep them unchanged.
    /// </summary>
    ClientToken          = 39,
    TrialExpired         = 40,
    FileDownloadRequest = 38,

    // Clipboard data in chunks
    ClipboardDataChunk = 43,

    // File clipboard
    ClipboardFilesAvailable = 44,
    ClipboardFilesFetchRequest = 45,
    ClipboardFilesInvalidate = 46,

    // System control
    SecureAttention = 47,

    // Text input
    TextInput = 48,

    // Latency probe
    LatencyProbe = 49,
    LatencyProbeReply = 50,
}
