/*
 * Result of a transfer: success flag, byte count and optional error text.
 */
namespace Privedor.Core.FileTransfer;

public sealed record TransferResult(bool Success, long Bytes, string? Error);
