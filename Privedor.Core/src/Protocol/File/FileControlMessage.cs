using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Privedor.Core.Protocol.File;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class FileControlMessage : IMessage<FileControlMessage>, IMessage, IEquatable<FileControlMessage>, IDeepCloneable<FileControlMessage>, IBufferMessage
{
    public const int ListRequestFieldNumber = 1;

    public const int ListResponseFieldNumber = 2;

    public const int TransferRequestFieldNumber = 3;

    public const int TransferResponseFieldNumber = 4;

    public const int TransferDoneFieldNumber = 5;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageParser<FileControlMessage> Parser { get; } = new MessageParser<FileControlMessage>(() => new FileControlMessage());

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => FileMessagesReflection.Descriptor.MessageTypes[6];

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public FileControlMessage()
    {
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public FileControlMessage(FileControlMessage other) : this()
    {
        switch (other.MsgCase)
        {
            case MsgOneofCase.ListRequest:
                ListRequest = other.ListRequest.Clone();
                break;
            case MsgOneofCase.ListResponse:
                ListResponse = other.ListResponse.Clone();
                break;
            case MsgOneofCase.TransferRequest:
                TransferRequest = other.TransferRequest.Clone();
                break;
            case MsgOneofCase.TransferResponse:
                TransferResponse = other.TransferResponse.Clone();
                break;
            case MsgOneofCase.TransferDone:
                TransferDone = other.TransferDone.Clone();
                break;
        }
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public FileControlMessage Clone()
    {
        return new FileControlMessage(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public MsgOneofCase MsgCase => msgCase_;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public FileListRequest ListRequest
    {
        get
        {
            return (msgCase_ == MsgOneofCase.ListRequest) ? ((FileListRequest)msg_) : null;
        }
        set
        {
            msg_ = value;
            msgCase_ = ((value == null) ? MsgOneofCase.None : MsgOneofCase.ListRequest);
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public FileListResponse ListResponse
    {
        get
        {
            return (msgCase_ == MsgOneofCase.ListResponse) ? ((FileListResponse)msg_) : null;
        }
        set
        {
            msg_ = value;
            msgCase_ = ((value == null) ? MsgOneofCase.None : MsgOneofCase.ListResponse);
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public FileTransferRequest TransferRequest
    {
        get
        {
            return (msgCase_ == MsgOneofCase.TransferRequest) ? ((FileTransferRequest)msg_) : null;
        }
        set
        {
            msg_ = value;
            msgCase_ = ((value == null) ? MsgOneofCase.None : MsgOneofCase.TransferRequest);
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public FileTransferResponse TransferResponse
    {
        get
        {
            return (msgCase_ == MsgOneofCase.TransferResponse) ? ((FileTransferResponse)msg_) : null;
        }
        set
        {
            msg_ = value;
            msgCase_ = ((value == null) ? MsgOneofCase.None : MsgOneofCase.TransferResponse);
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public FileTransferDone TransferDone
    {
        get
        {
            return (msgCase_ == MsgOneofCase.TransferDone) ? ((FileTransferDone)msg_) : null;
        }
        set
        {
            msg_ = value;
            msgCase_ = ((value == null) ? MsgOneofCase.None : MsgOneofCase.TransferDone);
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearMsg()
    {
        msgCase_ = MsgOneofCase.None;
        msg_ = null;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override bool Equals(object other)
    {
        return Equals(other as FileControlMessage);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Equals(FileControlMessage other)
    {
        if (other == null)
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (!object.Equals(ListRequest, other.ListRequest))
        {
            return false;
        }
        if (!object.Equals(ListResponse, other.ListResponse))
        {
            return false;
        }
        if (!object.Equals(TransferRequest, other.TransferRequest))
        {
            return false;
        }
        if (!object.Equals(TransferResponse, other.TransferResponse))
        {
            return false;
        }
        if (!object.Equals(TransferDone, other.TransferDone))
        {
            return false;
        }
        if (MsgCase != other.MsgCase)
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
        if (msgCase_ == MsgOneofCase.ListRequest)
        {
            hash ^= ListRequest.GetHashCode();
        }
        if (msgCase_ == MsgOneofCase.ListResponse)
        {
            hash ^= ListResponse.GetHashCode();
        }
        if (msgCase_ == MsgOneofCase.TransferRequest)
        {
            hash ^= TransferRequest.GetHashCode();
        }
        if (msgCase_ == MsgOneofCase.TransferResponse)
        {
            hash ^= TransferResponse.GetHashCode();
        }
        if (msgCase_ == MsgOneofCase.TransferDone)
        {
            hash ^= TransferDone.GetHashCode();
        }
        hash ^= (int)msgCase_;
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
        if (msgCase_ == MsgOneofCase.ListRequest)
        {
            output.WriteRawTag(10);
            output.WriteMessage(ListRequest);
        }
        if (msgCase_ == MsgOneofCase.ListResponse)
        {
            output.WriteRawTag(18);
            output.WriteMessage(ListResponse);
        }
        if (msgCase_ == MsgOneofCase.TransferRequest)
        {
            output.WriteRawTag(26);
            output.WriteMessage(TransferRequest);
        }
        if (msgCase_ == MsgOneofCase.TransferResponse)
        {
            output.WriteRawTag(34);
            output.WriteMessage(TransferResponse);
        }
        if (msgCase_ == MsgOneofCase.TransferDone)
        {
            output.WriteRawTag(42);
            output.WriteMessage(TransferDone);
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
        if (msgCase_ == MsgOneofCase.ListRequest)
        {
            size += 1 + CodedOutputStream.ComputeMessageSize(ListRequest);
        }
        if (msgCase_ == MsgOneofCase.ListResponse)
        {
            size += 1 + CodedOutputStream.ComputeMessageSize(ListResponse);
        }
        if (msgCase_ == MsgOneofCase.TransferRequest)
        {
            size += 1 + CodedOutputStream.ComputeMessageSize(TransferRequest);
        }
        if (msgCase_ == MsgOneofCase.TransferResponse)
        {
            size += 1 + CodedOutputStream.ComputeMessageSize(TransferResponse);
        }
        if (msgCase_ == MsgOneofCase.TransferDone)
        {
            size += 1 + CodedOutputStream.ComputeMessageSize(TransferDone);
        }
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(FileControlMessage other)
    {
        if (other == null)
        {
            return;
        }
        switch (other.MsgCase)
        {
            case MsgOneofCase.ListRequest:
                if (ListRequest == null)
                {
                    ListRequest = new FileListRequest();
                }
                ListRequest.MergeFrom(other.ListRequest);
                break;
            case MsgOneofCase.ListResponse:
                if (ListResponse == null)
                {
                    ListResponse = new FileListResponse();
                }
                ListResponse.MergeFrom(other.ListResponse);
                break;
            case MsgOneofCase.TransferRequest:
                if (TransferRequest == null)
                {
                    TransferRequest = new FileTransferRequest();
                }
                TransferRequest.MergeFrom(other.TransferRequest);
                break;
            case MsgOneofCase.TransferResponse:
                if (TransferResponse == null)
                {
                    TransferResponse = new FileTransferResponse();
                }
                TransferResponse.MergeFrom(other.TransferResponse);
                break;
            case MsgOneofCase.TransferDone:
                if (TransferDone == null)
                {
                    TransferDone = new FileTransferDone();
                }
                TransferDone.MergeFrom(other.TransferDone);
                break;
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
                case 10:
                {
                    FileListRequest subBuilder = new FileListRequest();
                    if (msgCase_ == MsgOneofCase.ListRequest)
                    {
                        subBuilder.MergeFrom(ListRequest);
                    }
                    input.ReadMessage(subBuilder);
                    ListRequest = subBuilder;
                    break;
                }
                case 18:
                {
                    FileListResponse subBuilder = new FileListResponse();
                    if (msgCase_ == MsgOneofCase.ListResponse)
                    {
                        subBuilder.MergeFrom(ListResponse);
                    }
                    input.ReadMessage(subBuilder);
                    ListResponse = subBuilder;
                    break;
                }
                case 26:
                {
                    FileTransferRequest subBuilder = new FileTransferRequest();
                    if (msgCase_ == MsgOneofCase.TransferRequest)
                    {
                        subBuilder.MergeFrom(TransferRequest);
                    }
                    input.ReadMessage(subBuilder);
                    TransferRequest = subBuilder;
                    break;
                }
                case 34:
                {
                    FileTransferResponse subBuilder = new FileTransferResponse();
                    if (msgCase_ == MsgOneofCase.TransferResponse)
                    {
                        subBuilder.MergeFrom(TransferResponse);
                    }
                    input.ReadMessage(subBuilder);
                    TransferResponse = subBuilder;
                    break;
                }
                case 42:
                {
                    FileTransferDone subBuilder = new FileTransferDone();
                    if (msgCase_ == MsgOneofCase.TransferDone)
                    {
                        subBuilder.MergeFrom(TransferDone);
                    }
                    input.ReadMessage(subBuilder);
                    TransferDone = subBuilder;
                    break;
                }
            }
        }
    }

    private UnknownFieldSet _unknownFields;

    private object msg_;

    private MsgOneofCase msgCase_;

    public enum MsgOneofCase
    {
        ListRequest = 1,
        ListResponse = 2,
        TransferRequest = 3,
        TransferResponse = 4,
        TransferDone = 5,
        None = 0
    }
}
