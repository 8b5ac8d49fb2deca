namespace RC.Shared.Protocol;

/// <summary>
/// What a participant submits when it ends a session: the notes, the outcome, and the recording
/// and transfer activity it observed, as counters rather than a file path.
/// </summary>
public record SessionReportRequest(
    string? Notes,
    string? TicketReference,
    bool Failed,
    string? FailureReason,
    string? RecordingOutcome,
    int RecordingSegments,
    long RecordingBytes,
    int RecordingSeconds,
    string? RecordingLocation,
    long TransferredBytes
);

/// <summary>
/// One session-log row as the controller displays it: the full record on one line, keyed to the
/// host's unique id, with the host name copied onto the row.
/// </summary>
public record SessionReportRow(
    long Id,
    string HostUniqueId,
    string? HostName,
    string Operator,
    string Client,
    DateTimeOffset StartedAt,
    DateTimeOffset? AuthenticatedAt,
    DateTimeOffset? EndedAt,
    int ElapsedSeconds,
    string Outcome,
    string? FailureReason,
    string Recording,
    int RecordingSegments,
    long RecordingBytes,
    int RecordingSeconds,
    string? RecordingLocation,
    long TransferredBytes,
    string? TicketReference,
    string? Notes
);
