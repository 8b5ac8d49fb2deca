namespace RC.Shared;

/// <summary>
/// Default endpoints and limits compiled into every binary.
/// </summary>
public static class RcDefaults
{
    /// <summary>Default API / signaling server URL used when no override is configured.</summary>
    public const string ServerUrl = "https://remote.example";

    /// <summary>Compiled default for the TURN host.</summary>
    public const string TurnHost = "203.0.113.10:3478";

    /// <summary>Current data-channel wire format version.</summary>
    public const int ProtocolVersion = 1;

    /// <summary>Per-item caps for clipboard payload (text or image). 10 MB.</summary>
    public const int MaxClipboardTextBytes = 10 * 1024 * 1024;
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes. The image cap is its own constant, so changing it
    /// leaves the text cap alone. A constant past int.MaxValue fails to compile rather than
    /// wrapping.
    /// </summary>
    public const int MaxClipboardImageBytes = 10 * 1024 * 1024;

    /// <summary>
    /// Maximum total size of a single file-transfer job, in bytes. 100 MB.
    /// </summary>
    public const long MaxFileSizeBytes = 100L * 1024 * 1024;

    /// <summary>Maximum entries accepted in one transferred clipboard-files manifest.</summary>
    public const int MaxClipboardManifestEntries = 500;

    /// <summary>Maximum relative-path depth in a transferred clipboard-files manifest.</summary>
    public const int MaxClipboardManifestDepth = 8;
}
