/*
 * Immutable output of one encode step: H.264 bytes plus frame metadata.
 */
namespace Privedor.Host.Video;

public sealed record EncodedFrame(
    long FrameId,
    int Width,
    int Height,
    bool Keyframe,
    long TimestampMs,
    byte[] Payload);
