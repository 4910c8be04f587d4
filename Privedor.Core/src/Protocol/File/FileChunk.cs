using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Privedor.Core.Protocol.File;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class FileChunk : IMessage<FileChunk>, IMessage, IEquatable<FileChunk>, IDeepCloneable<FileChunk>, IBufferMessage
{
    public const int TransferIdFieldNumber = 1;

    public const int OffsetFieldNumber = 2;

    public const int DataFieldNumber = 3;

    public const int LastFieldNumber = 4;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageParser<FileChunk> Parser { get; } = new MessageParser<FileChunk>(() => new FileChunk());

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => FileMessagesReflection.Descriptor.MessageTypes[7];

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public FileChunk()
    {
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public FileChunk(FileChunk other) : this()
    {
        transferId_ = other.transferId_;
        offset_ = other.offset_;
        data_ = other.data_;
        last_ = other.last_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public FileChunk Clone()
    {
        return new FileChunk(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public uint TransferId
    {
        get
        {
            return transferId_;
        }
        set
        {
            transferId_ = value;
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public long Offset
    {
        get
        {
            return offset_;
        }
        set
        {
            offset_ = value;
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ByteString Data
    {
        get
        {
            return data_;
        }
        set
        {
            data_ = ProtoPreconditions.CheckNotNull(value, "value");
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Last
    {
        get
        {
            return last_;
        }
        set
        {
            last_ = value;
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override bool Equals(object other)
    {
        return Equals(other as FileChunk);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Equals(FileChunk other)
    {
        if (other == null)
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (TransferId != other.TransferId)
        {
            return false;
        }
        if (Offset != other.Offset)
        {
            return false;
        }
        if (Data != other.Data)
        {
            return false;
        }
        if (Last != other.Last)
        {
            return false;
        }
        return object.Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        if (TransferId != 0)
        {
            hash ^= TransferId.GetHashCode();
        }
        if (Offset != 0L)
        {
            hash ^= Offset.GetHashCode();
        }
        if (Data.Length != 0)
        {
            hash ^= Data.GetHashCode();
        }
        if (Last)
        {
            hash ^= Last.GetHashCode();
        }
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override string ToString()
    {
        return JsonFormatter.ToDiagnosticString(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (TransferId != 0)
        {
            output.WriteRawTag(8);
            output.WriteUInt32(TransferId);
        }
        if (Offset != 0L)
        {
            output.WriteRawTag(16);
            output.WriteInt64(Offset);
        }
        if (Data.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteBytes(Data);
        }
        if (Last)
        {
            output.WriteRawTag(32);
            output.WriteBool(Last);
        }
        if (_unknownFields != null)
        {
            _unknownFields.WriteTo(ref output);
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        int size = 0;
        if (TransferId != 0)
        {
            size += 1 + CodedOutputStream.ComputeUInt32Size(TransferId);
        }
        if (Offset != 0L)
        {
            size += 1 + CodedOutputStream.ComputeInt64Size(Offset);
        }
        if (Data.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeBytesSize(Data);
        }
        if (Last)
        {
            size += 2;
        }
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(FileChunk other)
    {
        if (other == null)
        {
            return;
        }
        if (other.TransferId != 0)
        {
            TransferId = other.TransferId;
        }
        if (other.Offset != 0L)
        {
            Offset = other.Offset;
        }
        if (other.Data.Length != 0)
        {
            Data = other.Data;
        }
        if (other.Last)
        {
            Last = other.Last;
        }
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 8:
                    TransferId = input.ReadUInt32();
                    break;
                case 16:
                    Offset = input.ReadInt64();
                    break;
                case 26:
                    Data = input.ReadBytes();
                    break;
                case 32:
                    Last = input.ReadBool();
                    break;
            }
        }
    }

    private UnknownFieldSet _unknownFields;

    private uint transferId_;

    private long offset_;

    private ByteString data_ = ByteString.Empty;

    private bool last_;
}
