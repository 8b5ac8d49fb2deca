/*
 * Outcome of a host update: success flag plus a message.
 */
namespace RC.Shared.Protocol;

public sealed record HostUpdateResult(bool Success, string Message);
