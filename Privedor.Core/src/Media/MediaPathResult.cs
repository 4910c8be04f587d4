/*
 * Pairs an optional UDP media channel with a flag saying whether UDP is used.
 */
namespace Privedor.Core.Media;

public sealed record MediaPathResult(UdpMediaChannel? Channel, bool UseUdp);
