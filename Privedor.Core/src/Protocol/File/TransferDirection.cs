/*
 * Lists the two transfer directions. HostToClient is value 0, so it is the enum's default.
 */
using Google.Protobuf.Reflection;

namespace Privedor.Core.Protocol.File;

public enum TransferDirection {
    [OriginalName("HostToClient")] HostToClient,
    [OriginalName("ClientToHost")] ClientToHost,
}
