/*
 * Record holding just a transfer id; two with equal ids are equal.
 */
namespace RC.Shared.Protocol;

public record FileTransferCompleteMessage(string TransferId);
