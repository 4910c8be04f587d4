/*
 * Moves files in both directions over a secure session and lists remote directories. Each side
 * keeps one TransferState per transfer id. A request is answered with a response, the sender then
 * streams chunks from the agreed offset, and a done message or the last chunk ends the transfer.
 * Handlers registered by AttachTo fill the completion sources that DownloadAsync, UploadAsync and
 * RequestListAsync wait on. Finishing a transfer closes its file and drops it from the shared map,
 * so later messages for that id are ignored.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Privedor.Core.Networking;
using Privedor.Core.Protocol;
using Privedor.Core.Protocol.File;
using Privedor.Core.Protocol.Session;

namespace Privedor.Core.FileTransfer;

public sealed class FileTransferService
{
    private const int ChunkSize = 64 * 1024;

    private readonly SecureSession _session;
    private readonly string _downloadDirectory;
    private readonly SessionPermissions _permissions;
    private readonly Action<string>? _log;
    /// <summary>
    /// Transfers keyed by id. The id is chosen by whichever side sends the request, so the peer's
    /// ids and this side's ids share this map.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TransferState> _transfers = new();
    /// <summary>
    /// Waiting list requests keyed by the requested path. The response handler removes an entry
    /// when it completes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<FileListResponse>> _pendingLists = new();
    /// <summary>
    /// Bumped with Interlocked.Increment, so the first transfer gets id 1.
    /// </summary>
    private uint _nextId;

    public FileTransferService(SecureSession session, string downloadDirectory, SessionPermissions? permissions = null, Action<string>? log = null)
    {
        _session = session;
        _downloadDirectory = downloadDirectory;
        _permissions = permissions ?? PermissionDefaults.AllAllowed();
        _log = log;
    }

    public event Action<uint, long, long>? ProgressChanged;
    public event Action<uint, bool, string>? TransferCompleted;

    public void AttachTo(SessionDispatcher dispatcher)
    {
        // The control handler is async and its task is dropped; HandleControlAsync catches and
        // logs its own errors.
        dispatcher.On(MessageType.FileControl, data => _ = HandleControlAsync(data));
        dispatcher.On(MessageType.FileChunk, HandleChunk);
    }

    public async Task<TransferResult> DownloadAsync(string remotePath, string localPath, CancellationToken ct = default)
    {
        var transferId = Interlocked.Increment(ref _nextId);
        // An existing local file counts as already received and sets the resume offset. For a
        // 100-byte partial file, the peer is asked to start at byte 100.
        var existingLength = File.Exists(localPath) ? new FileInfo(localPath).Length : 0L;
        // The file is not opened yet. HandleTransferResponse first sets the offset the sender
        // agreed to, then opens the file.
        var state = new TransferState(transferId, Role.Receiver, localPath, existingLength, Remove);
        if (!_transfers.TryAdd(transferId, state))
        {
            throw new InvalidOperationException("Id de transferencia duplicado");
        }
        // A cancel ends the transfer as a failure, so its file is closed and its state let go
        // before the cancel is thrown. The lock keeps it from closing the file under a chunk.
        using var cancel = ct.Register(() => { lock (this) state.FinishFailure("Transferencia cancelada"); });

        await _session.SendAsync(MessageType.FileControl, new FileControlMessage
        {
            TransferRequest = new FileTransferRequest
            {
                TransferId = transferId,
                RemotePath = remotePath,
                StartOffset = existingLength,
                Direction = TransferDirection.HostToClient
            }
        }.ToByteArray(), ct: ct);

        // Completed by HandleTransferResponse, HandleChunk, HandleTransferDone or the cancel
        // callback, whichever finishes first; later results are ignored.
        var result = await state.Done.Task;
        // After a cancel, the awaited result is the failure set by the callback, and this line
        // turns it into an OperationCanceledException for the caller.
        ct.ThrowIfCancellationRequested();
        TransferCompleted?.Invoke(transferId, result.Success, result.Error);
        return result;
    }

    public async Task<TransferResult> UploadAsync(string localPath, CancellationToken ct = default)
    {
        var info = new FileInfo(localPath);
        if (!info.Exists)
        {
            return new TransferResult(false, 0, "El archivo no existe");
        }

        var transferId = Interlocked.Increment(ref _nextId);
        // TotalBytes comes from the local file because the receiving peer's response carries no
        // size.
        var state = new TransferState(transferId, Role.Sender, localPath, 0, Remove)
        {
            TotalBytes = info.Length
        };
        if (!_transfers.TryAdd(transferId, state))
        {
            throw new InvalidOperationException("Id de transferencia duplicado");
        }
        // A cancel ends the transfer as a failure, so its state is let go before the cancel is
        // thrown.
        using var cancel = ct.Register(() => state.FinishFailure("Transferencia cancelada"));

        await _session.SendAsync(MessageType.FileControl, new FileControlMessage
        {
            TransferRequest = new FileTransferRequest
            {
                TransferId = transferId,
                RemotePath = Path.GetFileName(localPath),
                StartOffset = 0,
                Direction = TransferDirection.ClientToHost
            }
        }.ToByteArray(), ct: ct);

        var result = await state.Done.Task;
        ct.ThrowIfCancellationRequested();
        TransferCompleted?.Invoke(transferId, result.Success, result.Error);
        return result;
    }

    public async Task<IReadOnlyList<FileEntry>> RequestListAsync(string path, CancellationToken ct = default)
    {
        // Responses carry the requested path, so each request waits for its own path's answer.
        var pending = _pendingLists.GetOrAdd(path, _ => new TaskCompletionSource<FileListResponse>(TaskCreationOptions.RunContinuationsAsynchronously));

        await _session.SendAsync(MessageType.FileControl, new FileControlMessage
        {
            ListRequest = new FileListRequest { Path = path }
        }.ToByteArray(), ct: ct);

        // Cancelling stops only this wait. The entry stays in _pendingLists until a response for
        // that path arrives.
        var response = await pending.Task.WaitAsync(ct);
        if (!string.IsNullOrEmpty(response.Error))
        {
            throw new IOException(response.Error);
        }

        return response.Entries;
    }

    private void Remove(uint id) => _transfers.TryRemove(id, out _);

    /// <summary>
    /// Synchronized locks on this instance, the same monitor the download cancel callback takes.
    /// Chunks are therefore written one at a time, and a cancel cannot close the file mid-write.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void HandleChunk(byte[] data)
    {
        var chunk = FileChunk.Parser.ParseFrom(data);
        // Chunks are dropped when their id is unknown, their transfer has finished, or this side
        // is the sender.
        if (!_transfers.TryGetValue(chunk.TransferId, out var state) || state.Role != Role.Receiver)
        {
            return;
        }

        try
        {
            var stream = state.GetOrOpenStream();
            // Each chunk is written at the offset it carries rather than appended, so file
            // positions follow the sender's offsets.
            stream.Position = chunk.Offset;
            var bytes = chunk.Data.ToByteArray();
            stream.Write(bytes, 0, bytes.Length);
            // Bytes started at the resume offset when the stream was opened, so progress counts
            // the whole file. For example, a start of 100 plus one 64 KiB chunk gives 65636.
            state.AddBytes(bytes.Length);
            ProgressChanged?.Invoke(chunk.TransferId, state.Bytes, state.TotalBytes);
            if (chunk.Last)
            {
                // The last chunk ends the transfer here, and the peer is told with a done message.
                // The sender's own done message that follows finds no state and is ignored.
                state.FinishSuccess(state.Bytes);
                _ = SendDoneAsync(chunk.TransferId, true, state.Bytes);
            }
        }
        catch (Exception error)
        {
            state.FinishFailure(error.Message);
            // When opening or writing fails, the sender is told with zero bytes and the local file
            // is closed.
            _ = SendDoneAsync(chunk.TransferId, false, 0, error.Message);
        }
    }

    private async Task HandleControlAsync(byte[] data)
    {
        try
        {
            var message = FileControlMessage.Parser.ParseFrom(data);
            // A message with none of these cases set is ignored.
            switch (message.MsgCase)
            {
                case FileControlMessage.MsgOneofCase.TransferRequest:
                    await HandleTransferRequestAsync(message.TransferRequest);
                    break;
                case FileControlMessage.MsgOneofCase.TransferResponse:
                    HandleTransferResponse(message.TransferResponse);
                    break;
                case FileControlMessage.MsgOneofCase.TransferDone:
                    HandleTransferDone(message.TransferDone);
                    break;
                case FileControlMessage.MsgOneofCase.ListRequest:
                    HandleListRequest(message.ListRequest);
                    break;
                case FileControlMessage.MsgOneofCase.ListResponse:
                    // A response whose path has no waiting request is dropped.
                    if (_pendingLists.TryRemove(message.ListResponse.Path, out var pendingList))
                        pendingList.TrySetResult(message.ListResponse);
                    break;
            }
        }
        catch (Exception error)
        {
            _log?.Invoke($"FileControl error: {error.Message}");
        }
    }

    private async Task HandleTransferRequestAsync(FileTransferRequest request)
    {
        if (!_permissions.AllowFileTransfer)
        {
            await _session.SendAsync(MessageType.FileControl, new FileControlMessage
            {
                TransferResponse = new FileTransferResponse
                {
                    TransferId = request.TransferId,
                    Accept = false,
                    Error = "Transferencia de archivos no permitida"
                }
            }.ToByteArray());
            return;
        }

        // HostToClient means the requester is downloading, so this side sends; otherwise this side
        // receives an upload.
        if (request.Direction == TransferDirection.HostToClient)
        {
            await RespondAsSenderAsync(request);
        }
        else
        {
            await RespondAsReceiverAsync(request);
        }
    }

    private async Task RespondAsSenderAsync(FileTransferRequest request)
    {
        // Starts as a rejection and becomes an acceptance only once the file is found. A missing
        // file and a failing lookup both answer with Accept false.
        var response = new FileTransferResponse
        {
            TransferId = request.TransferId,
            Accept = false,
            Error = "Archivo no encontrado"
        };
        try
        {
            if (File.Exists(request.RemotePath))
            {
                var info = new FileInfo(request.RemotePath);
                response.Accept = true;
                response.TotalSize = info.Length;
                // Keeps the resume offset within the file. Asking for byte 200 of a 150-byte file
                // starts at 150, so the sender reads nothing and reports success.
                response.StartOffset = Math.Min(request.StartOffset, info.Length);
            }
        }
        catch (Exception error)
        {
            response.Error = error.Message;
        }

        await _session.SendAsync(MessageType.FileControl, new FileControlMessage { TransferResponse = response }.ToByteArray());
        if (response.Accept)
        {
            // Chunks start only after the response has been sent. They run on their own task so
            // that the control handler can return.
            _ = Task.Run(() => SendChunksAsync(request.TransferId, request.RemotePath, response.StartOffset));
        }
        else
        {
            _log?.Invoke($"Transferencia rechazada: {response.Error}");
        }
    }

    private async Task RespondAsReceiverAsync(FileTransferRequest request)
    {
        // The peer's name is reduced to a bare file name inside the download directory, so
        // 'a/b.txt' becomes 'a_b.txt'.
        var target = Path.Combine(_downloadDirectory, SafeFileName(request.RemotePath));
        var state = new TransferState(request.TransferId, Role.Receiver, target, request.StartOffset, Remove);
        // Fails when this side already holds a transfer with the peer's id, for example one it
        // started itself.
        if (!_transfers.TryAdd(request.TransferId, state))
        {
            await _session.SendAsync(MessageType.FileControl, new FileControlMessage
            {
                TransferResponse = new FileTransferResponse
                {
                    TransferId = request.TransferId,
                    Accept = false,
                    Error = "Transferencia duplicada"
                }
            }.ToByteArray());
            return;
        }

        string? error = null;
        try
        {
            // Opening now creates the file and trims it to the requested offset before the sender
            // is told to begin.
            state.GetOrOpenStream();
        }
        catch (Exception e)
        {
            error = e.Message;
            state.FinishFailure(e.Message);
        }

        await _session.SendAsync(MessageType.FileControl, new FileControlMessage
        {
            TransferResponse = new FileTransferResponse
            {
                TransferId = request.TransferId,
                Accept = error is null,
                StartOffset = request.StartOffset,
                Error = error ?? ""
            }
        }.ToByteArray());
        // This side does not know the total size, so progress starts with a total of 0.
        ProgressChanged?.Invoke(request.TransferId, request.StartOffset, 0);
    }

    private async Task SendChunksAsync(uint id, string sourcePath, long startOffset)
    {
        // sent is the absolute file offset of the next chunk, so a resumed transfer carries
        // offsets that match the receiver's file.
        long sent = startOffset;
        try
        {
            await using var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, FileOptions.SequentialScan);
            stream.Position = startOffset;
            var buffer = new byte[ChunkSize];
            int read;
            bool last;
            do
            {
                read = await stream.ReadAsync(buffer);
                // A short read or reaching the end of the file marks the chunk as last. A 150 KiB
                // file sends 64, 64 and 22 KiB; a 128 KiB file marks its second chunk last, so no
                // empty chunk follows.
                last = read < buffer.Length || stream.Position == stream.Length;
                if (read > 0)
                {
                    await _session.SendAsync(MessageType.FileChunk, new FileChunk
                    {
                        TransferId = id,
                        Offset = sent,
                        Data = ByteString.CopyFrom(buffer, 0, read),
                        Last = last
                    }.ToByteArray());
                    sent += read;
                    ProgressChanged?.Invoke(id, sent, stream.Length);
                }
            } while (read > 0 && !last);

            // The done message reports the end offset, including any resumed part.
            await SendDoneAsync(id, true, sent);
        }
        catch (Exception error)
        {
            await SendDoneAsync(id, false, 0, error.Message);
            // Only an upload started on this side has a Sender state to fail; no state is kept
            // here while serving a download.
            if (_transfers.TryGetValue(id, out var state) && state.Role == Role.Sender)
            {
                state.FinishFailure(error.Message);
            }
        }
    }

    private Task SendDoneAsync(uint id, bool success, long bytes, string error = "")
    {
        return _session.SendAsync(MessageType.FileControl, new FileControlMessage
        {
            TransferDone = new FileTransferDone
            {
                TransferId = id,
                Success = success,
                Bytes = bytes,
                Error = error
            }
        }.ToByteArray());
    }

    private void HandleTransferResponse(FileTransferResponse response)
    {
        if (!_transfers.TryGetValue(response.TransferId, out var state))
        {
            return;
        }

        if (!response.Accept)
        {
            // A rejected request ends the local transfer with the peer's error.
            state.FinishFailure(response.Error ?? "Transferencia rechazada");
            return;
        }

        state.StartOffset = response.StartOffset;
        // An upload's response carries no size, so the local file length set by UploadAsync is
        // kept.
        if (response.TotalSize > 0)
        {
            state.TotalBytes = response.TotalSize;
        }

        if (state.Role == Role.Receiver)
        {
            try
            {
                // The file is opened only now, once StartOffset holds the offset the sender agreed
                // to, so a partial file longer than that is cut back to it.
                state.GetOrOpenStream();
                ProgressChanged?.Invoke(response.TransferId, response.StartOffset, state.TotalBytes);
            }
            catch (Exception error)
            {
                state.FinishFailure(error.Message);
            }
        }
        else
        {
            // For an upload, chunks start from the offset the receiver returned.
            _ = Task.Run(() => SendChunksAsync(response.TransferId, state.TargetPath, response.StartOffset));
        }
    }

    private void HandleTransferDone(FileTransferDone done)
    {
        if (!_transfers.TryGetValue(done.TransferId, out var state))
        {
            return;
        }

        if (done.Success)
        {
            // Success reports the bytes this side counted.
            state.FinishSuccess(state.Bytes);
        }
        else
        {
            state.FinishFailure(done.Error ?? "Error");
        }
    }

    private void HandleListRequest(FileListRequest request)
    {
        // The path is echoed back so the requester can find its waiting entry for that path.
        var response = new FileListResponse { Path = request.Path };
        try
        {
            // A listing shows the host's files too, so it needs the same permission as a transfer.
            if (!_permissions.AllowFileTransfer)
            {
                response.Error = "Transferencia de archivos no permitida";
            }
            else if (!Directory.Exists(request.Path))
            {
                response.Error = "El directorio no existe";
            }
            else
            {
                // Directories come first, with no size or time. Files follow, each with its size
                // and its UTC write time in ticks.
                foreach (var directory in Directory.EnumerateDirectories(request.Path))
                {
                    response.Entries.Add(new FileEntry
                    {
                        Name = Path.GetFileName(directory),
                        IsDirectory = true
                    });
                }

                foreach (var file in Directory.EnumerateFiles(request.Path))
                {
                    var info = new FileInfo(file);
                    response.Entries.Add(new FileEntry
                    {
                        Name = info.Name,
                        IsDirectory = false,
                        Size = info.Length,
                        LastWriteTime = info.LastWriteTimeUtc.Ticks
                    });
                }
            }
        }
        catch (Exception error)
        {
            response.Error = error.Message;
        }

        // Sent without awaiting, so the control handler does not wait for the send.
        _ = SendListResponseAsync(response);
    }

    private async Task SendListResponseAsync(FileListResponse response)
    {
        await _session.SendAsync(MessageType.FileControl, new FileControlMessage { ListResponse = response }.ToByteArray());
    }

    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Every character in Path.GetInvalidFileNameChars becomes an underscore, and a name left
        // empty or blank becomes "archivo".
        var clean = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return string.IsNullOrWhiteSpace(clean) ? "archivo" : clean;
    }

    private enum Role
    {
        Sender,
        Receiver
    }

    /// <summary>
    /// Tracks one transfer on this side: its file, the bytes counted and the completion the caller
    /// waits on. Finishing either way closes the file and removes the entry through the remove
    /// callback. Done keeps only the first result.
    /// </summary>
    private sealed class TransferState
    {
        private readonly Action<uint> _remove;
        private FileStream? _stream;

        public TransferState(uint id, Role role, string targetPath, long startOffset, Action<uint> remove)
        {
            Id = id;
            Role = role;
            TargetPath = targetPath;
            StartOffset = startOffset;
            _remove = remove;
        }

        public uint Id { get; }
        public Role Role { get; }
        public string TargetPath { get; }
        public long StartOffset { get; set; }
        public long TotalBytes { get; set; }
        public long Bytes { get; private set; }
        /// <summary>
        /// Continuations run asynchronously, so finishing from a handler does not run the waiting
        /// caller's code inline under the handler's lock.
        /// </summary>
        public TaskCompletionSource<TransferResult> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public FileStream GetOrOpenStream()
        {
            if (_stream is null)
            {
                var directory = Path.GetDirectoryName(TargetPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // Opened write-only and unshared, so the file is held exclusively until the
                // transfer finishes.
                _stream = new FileStream(TargetPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, ChunkSize);
                // The file is cut or grown to exactly StartOffset. A 100-byte file opened with
                // StartOffset 80 keeps 80 bytes, and writing resumes at byte 80.
                if (_stream.Length != StartOffset)
                {
                    _stream.SetLength(StartOffset);
                }
                _stream.Position = StartOffset;
                // The bytes already in the file count, so a resumed transfer reaches the total.
                Bytes = StartOffset;
            }
            return _stream;
        }

        public void AddBytes(long count) => Bytes += count;

        public void FinishSuccess(long bytes)
        {
            Bytes = bytes;
            Close();
            Done.TrySetResult(new TransferResult(true, bytes, ""));
        }

        public void FinishFailure(string error)
        {
            Close();
            Done.TrySetResult(new TransferResult(false, Bytes, error));
        }

        /// <summary>
        /// A second call finds the stream already null and removes an id that is already gone.
        /// </summary>
        private void Close()
        {
            _stream?.Dispose();
            _stream = null;
            _remove(Id);
        }
    }
}
