namespace RC.Shared;

/// <summary>
/// Build-time configuration that controls the **default** networking endpoints
/// baked into both the host service and the viewer.
///
/// This is the single source of truth — change the values here
/// and both the host and the viewer will follow.
///
/// End users do **not** see these fields; they only need to enter the Device ID.
/// </summary>
public static class RcDefaults
{
    /// <summary>
    /// Base URL of the rendezvous server.
    /// </summary>
    public const string ServerUrl = "https://rendezvous.example";

    /// <summary>
    /// Host:port of the TURN server (no scheme).
    /// </summary>
    public const string TurnHost = "203.0.113.10:3478";

    /// <summary>
    /// Wire-protocol version negotiated during connection. Bump when changing on-the-wire formats.
    /// </summary>
    public const int ProtocolVersion = 1;
    // Cap on a single reassembled clipboard transfer (10 MB).
    public const int MaxClipboardTextBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Same 10 MB cap as clipboard text: 10 * 1024 * 1024 = 10,485,760 bytes.
    /// </summary>
    public const int MaxClipboardImageBytes = 10 * 1024 * 1024;
    /// <summary>
    /// The 100L literal makes the product a long: 104,857,600 bytes.
    /// </summary>
    public const long MaxFileSizeBytes = 100L * 1024 * 1024; // 100 MB hard cap

    /// <summary>
    /// Upper bounds on entry count and nesting depth of a clipboard file manifest.
    /// </summary>
    public const int MaxClipboardManifestEntries = 500;
    public const int MaxClipboardManifestDepth = 8;
}
