using System.Buffers.Binary;

namespace Privedor.Core.Protocol;

public sealed class ProtocolException : Exception
{
    public ProtocolException(string message) : base(message) { }
}

/// <summary>
/// Framing binario del protocolo Privedor.
///
///   bytes 0-1  : magic 0x4E44 (little-endian: 0x44 0x4E)
///   byte  2    : version del protocolo
///   byte  3    : tipo de frame (FrameType)
///   bytes 4-5  : flags
///   bytes 6-7  : stream id
///   bytes 8-11 : sequence id
///   bytes 12-15: payload length
/// </summary>
public static class FrameCodec
{
    /// <summary>
    /// Written little-endian, so the wire bytes are 0x44 then 0x4E.
    /// </summary>
    public const ushort Magic = 0x4E44;
    public const byte ProtocolVersion = 1;
    /// <summary>
    /// 2 + 1 + 1 + 2 + 2 + 4 + 4 = 16 bytes.
    /// </summary>
    public const int HeaderSize = 16;
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes. This caps the payload array that Read allocates.
    /// </summary>
    public const int MaxPayloadSize = 16 * 1024 * 1024;

    /// <summary>Escribe la cabecera de 16 bytes en <paramref name="dest"/>.</summary>
    public static void WriteHeader(Span<byte> dest, FrameType type, ushort flags, ushort streamId, uint sequenceId, int payloadLength)
    {
        if (dest.Length < HeaderSize)
        {
            throw new ArgumentException("Buffer insuficiente para la cabecera", nameof(dest));
        }

        BinaryPrimitives.WriteUInt16LittleEndian(dest, Magic);
        dest[2] = ProtocolVersion;
        dest[3] = (byte)type;
        BinaryPrimitives.WriteUInt16LittleEndian(dest[4..], flags);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[6..], streamId);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[8..], sequenceId);
        // No upper bound is checked here. ReadHeader rejects anything over MaxPayloadSize, so
        // senders must stay within it. A negative length becomes a large uint.
        BinaryPrimitives.WriteUInt32LittleEndian(dest[12..], (uint)payloadLength);
    }

    /// <summary>Lee y valida una cabecera de 16 bytes.</summary>
    public static (FrameType Type, ushort Flags, ushort StreamId, uint SequenceId, int PayloadLength) ReadHeader(ReadOnlySpan<byte> src)
    {
        if (src.Length < HeaderSize)
        {
            throw new ProtocolException("Cabecera truncada");
        }

        var magic = BinaryPrimitives.ReadUInt16LittleEndian(src);
        if (magic != Magic)
        {
            throw new ProtocolException("Magic inválido");
        }

        var version = src[2];
        if (version != ProtocolVersion)
        {
            throw new ProtocolException($"Versión de protocolo no soportada: {version}");
        }

        // The type byte is not validated, so unknown values pass through as undefined enum values.
        var type = (FrameType)src[3];
        var flags = BinaryPrimitives.ReadUInt16LittleEndian(src[4..]);
        var streamId = BinaryPrimitives.ReadUInt16LittleEndian(src[6..]);
        var sequenceId = BinaryPrimitives.ReadUInt32LittleEndian(src[8..]);
        // Lengths of 2^31 or more wrap to negative when cast to int, hence the < 0 test below.
        var payloadLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(src[12..]);

        // Checked before Read allocates the payload, so a hostile length cannot force a huge
        // array.
        if (payloadLength < 0 || payloadLength > MaxPayloadSize)
        {
            throw new ProtocolException("Longitud de payload inválida");
        }

        return (type, flags, streamId, sequenceId, payloadLength);
    }
}

public sealed class Frame
{
    public FrameType Type { get; }
    public ushort Flags { get; }
    public ushort StreamId { get; }
    public uint SequenceId { get; }
    public byte[] Payload { get; }

    public Frame(FrameType type, ushort flags, ushort streamId, uint sequenceId, byte[] payload)
    {
        Type = type;
        Flags = flags;
        StreamId = streamId;
        SequenceId = sequenceId;
        Payload = payload;
    }

    /// <summary>Header serializado (16 bytes).</summary>
    public byte[] HeaderBytes
    {
        get
        {
            var header = new byte[FrameCodec.HeaderSize];
            // Every access allocates a fresh 16-byte array.
            FrameCodec.WriteHeader(header, Type, Flags, StreamId, SequenceId, Payload.Length);
            return header;
        }
    }

    public void Write(Stream stream)
    {
        // Header and payload go out in two separate writes. Concurrent writers on one stream must
        // be serialized by the caller or frames interleave.
        var header = HeaderBytes;
        stream.Write(header, 0, header.Length);
        stream.Write(Payload, 0, Payload.Length);
    }

    public async Task WriteAsync(Stream stream, CancellationToken ct = default)
    {
        var header = HeaderBytes;
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(Payload, ct);
    }

    /// <summary>Lee exactamente un frame del stream (header + payload). Lanza EndOfStreamException si la conexión cierra antes.</summary>
    public static Frame Read(Stream stream)
    {
        var header = new byte[FrameCodec.HeaderSize];
        // Stream.Read may return fewer bytes than asked for. ReadExactly loops until the buffer is
        // full and throws EndOfStreamException on zero.
        ReadExactly(stream, header);
        var (type, flags, streamId, sequenceId, length) = FrameCodec.ReadHeader(header);
        // A zero-length payload gives an empty array, and the read loop does not run.
        var payload = new byte[length];
        ReadExactly(stream, payload);
        return new Frame(type, flags, streamId, sequenceId, payload);
    }

    public static async Task<Frame> ReadAsync(Stream stream, CancellationToken ct = default)
    {
        var header = new byte[FrameCodec.HeaderSize];
        await ReadExactlyAsync(stream, header, ct);
        var (type, flags, streamId, sequenceId, length) = FrameCodec.ReadHeader(header);
        var payload = new byte[length];
        await ReadExactlyAsync(stream, payload, ct);
        return new Frame(type, flags, streamId, sequenceId, payload);
    }

    private static void ReadExactly(Stream stream, byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read == 0)
            {
                throw new EndOfStreamException();
            }

            offset += read;
        }
    }

    private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset), ct);
            if (read == 0)
            {
                throw new EndOfStreamException();
            }

            offset += read;
        }
    }
}
