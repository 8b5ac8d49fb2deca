/*
 * Record holding only a transfer id, so two with equal ids are equal.
 */
namespace RC.Shared.Protocol;

public record FileTransferCancelMessage(string TransferId);
