/*
 * Declares one-byte codes for frame kinds and message kinds. Message codes are grouped by their
 * high nibble, from 0x0_ through 0x5_.
 */
namespace Privedor.Core.Protocol;

public enum FrameType : byte { Signaling = 0x10, KeyExchange = 0x20, Data = 0x30 }

/// <summary>
/// Zero is a member of neither enum, so a default-initialised value matches no named code.
/// </summary>
public enum MessageType : byte {
    SessionReady = 1, Ping = 2, Pong = 3, Bye = 4,
    Input = 0x10,
    Video = 0x20, Audio = 0x21, Cursor = 0x22, CursorShape = 0x23,
    FileChunk = 0x30, Clipboard = 0x31, FileControl = 0x32,
    P2P = 0x40, Permissions = 0x41, MediaControl = 0x42, Qos = 0x43,
    Chat = 0x50, Terminal = 0x51, Privacy = 0x52, PortForward = 0x53,
    MonitorSwitch = 0x54, MonitorList = 0x55,
}
