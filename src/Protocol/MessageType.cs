namespace RC.Shared.Protocol;

/// <summary>
/// Every member carries an explicit number, so reordering declarations never changes a value, but
/// editing a number does. Declaration order is not numeric order: LatencyProbe and
/// LatencyProbeReply (49, 50) sit before 43–48, and SecureAttention (47) precedes
/// ClipboardFilesInvalidate (46). Values 26, 27, 41 and 42 are unassigned, and 56 is the first
/// value above the current maximum. Check for clashes by number, not by position. With no base type
/// given, values are int.
/// </summary>
public enum MessageType
{
    // Signaling
    ConnectionRequest = 0,
    /// <summary>
    /// Signaling takes 0–7 with no gaps, and input continues directly at 8.
    /// </summary>
    AuthChallenge = 1,
    AuthResponse = 2,
    AuthResult = 3,
    SdpOffer = 4,
    SdpAnswer = 5,
    IceCandidate = 6,
    ConnectionClosed = 7,

    // Input
    MouseMove = 8,
    MouseButton = 9,
    MouseScroll = 10,
    KeyEvent = 11,

    // Clipboard
    ClipboardText = 12,
    /// <summary>Image (or other binary) clipboard payload.</summary>
    ClipboardData = 13,

    // File transfer
    FileChunkHeader = 14,
    FileChunk = 15,
    /// <summary>
    /// Chunked file transfer spans 14–16 and 23–25. The resume messages are numbered far later, at
    /// 53 and 54.
    /// </summary>
    FileChunkAck = 16,
    /// <summary>List of the host's displays.</summary>
    MonitorList = 17,
    /// <summary>
    /// Viewer asked the host to swap which display is being captured.
    /// </summary>
    MonitorSelect = 18,
    /// <summary>
    /// Single changed screen tile.
    /// </summary>
    FrameTile = 19,
    /// <summary>
    /// Full screen keyframe — a complete monitor image.
    /// </summary>
    FullFrame = 20,
    /// <summary>
    /// Viewer ack to a host keyframe/full-frame transfer.
    /// </summary>
    FrameAck = 21,
    /// <summary>
    /// Host cursor image / shape changed.
    /// </summary>
    CursorChange = 22,
    /// <summary>
    /// Sent by the file-transfer receiver once every chunk has arrived.
    /// </summary>
    FileTransferComplete = 23,
    /// <summary>
    /// Sent by the file-transfer receiver when the transfer fails.
    /// </summary>
    FileTransferError = 24,
    /// <summary>
    /// Peer aborted an in-flight file transfer.
    /// </summary>
    FileTransferCancel = 25,
    /// <summary>
    /// Host→Viewer config snapshot.
    /// </summary>
    HostConfig = 28,
    /// <summary>
    /// Host→Viewer captured audio bytes.
    /// </summary>
    AudioChunk = 29,
    /// <summary>
    /// Viewer→Host: mute the host's audio.
    /// </summary>
    AudioMute = 30,
    /// <summary>
    /// Viewer→Host: unmute the host's audio.
    /// </summary>
    AudioUnmute = 31,
    /// <summary>
    /// Viewer→Host: lock input for the session.
    /// </summary>
    InputLock = 32,
    /// <summary>
    /// Viewer→Host: release the session input lock.
    /// </summary>
    InputUnlock = 33,
    /// <summary>
    /// Viewer→Host: request a listing of the host's filesystem.
    /// Host responds with <see cref="FileBrowseResponse"/>.
    /// </summary>
    FileBrowseRequest = 34,
    /// <summary>
    /// Host→Viewer: response to <see cref="FileBrowseRequest"/>.
    /// </summary>
    FileBrowseResponse = 35,
    /// <summary>
    /// Viewer→Host: enumeration of host volumes.
    /// </summary>
    FileDriveListRequest = 36,
    /// <summary>
    /// Host→Viewer: response to <see cref="FileDriveListRequest"/>.
    /// </summary>
    FileDriveListResponse = 37,
    /// <summary>
    /// Viewer→Host: request that the host send an existing host file back to
    /// the viewer.
    /// </summary>
    FileDownloadRequest = 38,
    /// <summary>
    /// Bearer token sent by the client.
    /// </summary>
    ClientToken = 39,
    /// <summary>
    /// Host→Viewer: signals that the host's trial has expired.
    /// </summary>
    TrialExpired = 40,
    /// <summary>
    /// Client-generated RTT sample.
    /// </summary>
    LatencyProbe = 49,
    /// <summary>Immediate echo for LatencyProbe.</summary>
    LatencyProbeReply = 50,
    /// <summary>
    /// Chunk of a binary clipboard payload, reassembled into a normal
    /// ClipboardData once all chunks arrive.
    /// </summary>
    ClipboardDataChunk = 43,
    /// <summary>
    /// Advertisement that the clipboard now holds files.
    /// </summary>
    ClipboardFilesAvailable = 44,
    /// <summary>
    /// Request to begin streaming a file referenced by an earlier
    /// <see cref="ClipboardFilesAvailable"/>.
    /// </summary>
    ClipboardFilesFetchRequest = 45,
    /// <summary>
    /// Secure attention sequence (Ctrl+Alt+Del) notification from the host.
    /// </summary>
    SecureAttention = 47,
    /// <summary>
    /// The previously advertised clipboard files are no longer valid.
    /// </summary>
    ClipboardFilesInvalidate = 46,
    /// <summary>
    /// Viewer→Host: a discrete text-input action (text or named key).
    /// </summary>
    TextInput = 48,
    /// <summary>
    /// Viewer→Host screen video request.
    /// </summary>
    ScreenVideoRequest = 51,
    /// <summary>
    /// Host→Viewer status for ScreenVideoRequest.
    /// </summary>
    ScreenVideoStatus = 52,
    /// <summary>
    /// Viewer→Host query for the resumable state of an interrupted file transfer.
    /// </summary>
    FileTransferResumeQuery = 53,
    /// <summary>
    /// Host→Viewer response to <see cref="FileTransferResumeQuery"/>.
    /// </summary>
    FileTransferResumeState = 54,
    /// <summary>Host→Viewer session-recording notice.</summary>
    SessionRecordingNotice = 55,
}
