/*
 * Record pairing a transfer id with a free-text reason string.
 */
namespace RC.Shared.Protocol;

public record FileTransferErrorMessage(string TransferId, string Reason);
