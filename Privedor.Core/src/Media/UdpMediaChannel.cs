/*
 * Carries media frames over one UDP socket through a relay. SendFrame cuts each frame into
 * fragments of up to FragmentCapacity bytes and adds an XOR parity fragment when there are four or
 * more; SendDatagram seals each fragment under a per-datagram sequence nonce. The receive loop
 * authenticates each datagram, raises ProbeReceived for probes and rebuilds frames in Assembly
 * objects keyed by stream and frame. DeliverOrdered then raises FrameReceived in frame order per
 * stream, holding later frames briefly and skipping gaps. A keepalive loop resends the hello and a
 * probe, and Dispose stops both loops.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using NSec.Cryptography;

namespace Privedor.Core.Media;

/// <summary>
/// Canal de media por UDP cifrado extremo a extremo.
/// Cada datagrama: cabecera en claro (autenticada como AAD) + payload con ChaCha20-Poly1305.
/// Flujos independientes (vídeo/audio/voz) para que un frame perdido de vídeo
/// no retrase la voz. Sin retransmisión; un FEC simple recupera un fragmento perdido.
/// </summary>
public sealed class UdpMediaChannel : IDisposable
{
    public const byte StreamVideo = 1;
    public const byte StreamAudio = 2;
    public const byte StreamVoice = 3;
    /// <summary>
    /// Probes have their own stream value and no payload; the receiver consumes them before frame
    /// assembly.
    /// </summary>
    private const byte StreamProbe = 254;

    // Tope prudente para evitar fragmentación IP.
    private const int DatagramMax = 1300;
    /// <summary>
    /// Header layout: two magic bytes, version, stream, flags, fragment index and fragment count (7
    /// bytes), then big-endian frame id (4), frame length (4) and sequence (8): 7 + 4 + 4 + 8 = 23.
    /// </summary>
    private const int HeaderSize = 23;
    /// <summary>
    /// The 16 bytes are the Poly1305 tag, so a full fragment fills exactly DatagramMax: 1300 − 23 −
    /// 16 = 1261 payload bytes.
    /// </summary>
    private const int FragmentCapacity = DatagramMax - HeaderSize - 16;

    /// <summary>
    /// Bits of header byte 4. The receiver acts only on FlagParity.
    /// </summary>
    private const byte FlagKeyframe = 0x01;
    private const byte FlagParity = 0x02;

    private static readonly AeadAlgorithm Aead = AeadAlgorithm.ChaCha20Poly1305;

    private readonly UdpClient _udp;
    private readonly IPEndPoint _relayEndpoint;
    private readonly byte[] _deviceId;
    private readonly Key _sendKey;
    private readonly Key _recvKey;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _receiveTask;
    private readonly Task _keepAliveTask;
    /// <summary>
    /// Incremented before use, so the first datagram carries sequence 1. The sequence also forms
    /// the nonce, so each value is used once per send key in this instance.
    /// </summary>
    private long _sendSequence;
    /// <summary>
    /// Guards the sequence counter and socket sends, which the keepalive loop and outside callers
    /// such as the probe task reach from different threads.
    /// </summary>
    private readonly object _sendLock = new();

    public int LocalPort => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    public Task ReceiveTask => _receiveTask;
    /// <summary>
    /// The last exception caught by the receive or keepalive loop. The receive loop keeps running
    /// after such errors.
    /// </summary>
    public Exception? LastError => _lastError;

    /// <summary>
    /// Arguments are stream, frame id and the reassembled payload, raised in frame order per
    /// stream.
    /// </summary>
    public event Action<byte, uint, byte[]>? FrameReceived;
    public event Action? ProbeReceived;

    /// <summary>
    /// The constructor binds, sends the hello and starts both loops. Failures in name resolution,
    /// key import or the first send throw from here, before any loop runs.
    /// </summary>
    public UdpMediaChannel(
        string relayHost,
        int relayPort,
        string deviceId,
        byte[] sendKey,
        byte[] recvKey)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        _udp.Client.ReceiveBufferSize = 512 * 1024;
        _udp.Client.SendBufferSize = 512 * 1024;
        // A literal address is used as is; otherwise the first IPv4 address from DNS is taken, and
        // First throws when there is none.
        _relayEndpoint = new IPEndPoint(
            IPAddress.TryParse(relayHost, out var ip) ? ip : Dns.GetHostAddresses(relayHost).First(a => a.AddressFamily == AddressFamily.InterNetwork),
            relayPort);
        _deviceId = System.Text.Encoding.ASCII.GetBytes(deviceId);
        _sendKey = Key.Import(Aead, sendKey, KeyBlobFormat.RawSymmetricKey);
        _recvKey = Key.Import(Aead, recvKey, KeyBlobFormat.RawSymmetricKey);

        // Primer contacto para que el relay conozca el endpoint de este cliente.
        SendHello();

        _receiveTask = Task.Run(ReceiveLoop);
        _keepAliveTask = Task.Run(KeepAliveLoop);
    }

    /// <summary>
    /// Every fragment and the parity datagram carry the fragment count and total frame length, so
    /// whichever arrives first can size the receiver's Assembly.
    /// </summary>
    public void SendFrame(byte stream, long frameId, bool keyframe, ReadOnlySpan<byte> payload)
    {
        int length = payload.Length;
        // Example: 5000 bytes gives ceil(5000 / 1261) = 4 fragments of 1261, 1261, 1261 and 1217
        // bytes. An empty payload still yields one empty fragment. Index and count go out as
        // single bytes.
        int fragmentCount = Math.Max(1, (length + FragmentCapacity - 1) / FragmentCapacity);

        // Materializar fragmentos para calcular paridad.
        var fragments = new byte[fragmentCount][];
        for (int i = 0; i < fragmentCount; i++)
        {
            int offset = i * FragmentCapacity;
            int take = Math.Min(FragmentCapacity, length - offset);
            fragments[i] = payload.Slice(offset, take).ToArray();
        }

        // Paridad XOR solo si hay al menos 4 fragmentos.
        byte[]? parity = null;
        // Frames of one to three fragments get no parity and must arrive complete.
        if (fragmentCount >= 4)
        {
            // The parity spans a full FragmentCapacity, with shorter fragments padded by zeros, so
            // Recover can rebuild any single fragment, including the shorter last one.
            parity = new byte[FragmentCapacity];
            for (int i = 0; i < fragmentCount; i++)
            {
                var f = fragments[i];
                for (int b = 0; b < FragmentCapacity; b++)
                    parity[b] ^= b < f.Length ? f[b] : (byte)0;
            }
        }

        // Only the low 32 bits go on the wire; the receiver orders frames by this value.
        uint wireFrameId = unchecked((uint)frameId);

        for (int i = 0; i < fragmentCount; i++)
            SendDatagram(stream, (byte)i, (byte)fragmentCount, wireFrameId, length,
                keyframe ? FlagKeyframe : (byte)0, fragments[i]);

        // The parity reuses fragment index 0, is told apart only by FlagParity and never carries
        // the keyframe flag.
        if (parity is not null)
            SendDatagram(stream, 0, (byte)fragmentCount, wireFrameId, length, FlagParity,
                parity);
    }

    public void SendProbe()
    {
        // A probe is a full sealed datagram of 23 + 16 = 39 bytes, so receiving one shows both the
        // path and the keys work.
        SendDatagram(StreamProbe, 0, 1, 0, 0, FlagKeyframe, ReadOnlySpan<byte>.Empty);
    }

    private void SendHello()
    {
        // The hello is 'N','H' plus the device id, unencrypted and unnumbered, while media
        // datagrams start with 'N','U'.
        var hello = new byte[2 + _deviceId.Length];
        hello[0] = (byte)'N';
        hello[1] = (byte)'H';
        _deviceId.CopyTo(hello, 2);
        lock (_sendLock)
            _udp.Send(hello, hello.Length, _relayEndpoint);
    }

    // UDP no tiene conexión: sin tráfico periódico los NAT/firewalls cierran el
    // pinhole y el punto se pierde a medio vídeo.
    private async Task KeepAliveLoop()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(4), _cts.Token);
                // Every 4 s this sends both the hello and an encrypted probe. A failed send, as in a
                // short network change, is kept as the last error and the next tick tries again.
                try
                {
                    SendHello();
                    SendProbe();
                }
                catch (SocketException ex)
                {
                    _lastError = ex;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void SendDatagram(byte stream, byte fragmentIndex, byte fragmentCount,
        uint frameId, int frameLength, byte flags, ReadOnlySpan<byte> payload)
    {
        // The clear header is passed as associated data, so any change to stream, ids, lengths or
        // sequence fails authentication at the receiver.
        byte[] header = new byte[HeaderSize];
        header[0] = (byte)'N';
        header[1] = (byte)'U';
        header[2] = 1;
        header[3] = stream;
        header[4] = flags;
        header[5] = fragmentIndex;
        header[6] = fragmentCount;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(7), frameId);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(11), (uint)frameLength);

        long sequence;
        // The sequence is taken and the datagram sent in two separate locked sections, so
        // datagrams can leave out of sequence order. The receiver never checks that order.
        lock (_sendLock)
            sequence = ++_sendSequence;
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(15), (ulong)sequence);

        var nonce = MakeNonce(sequence);
        var ciphertext = Aead.Encrypt(_sendKey, nonce, header, payload);

        var datagram = new byte[HeaderSize + ciphertext.Length];
        header.CopyTo(datagram, 0);
        ciphertext.CopyTo(datagram, HeaderSize);

        lock (_sendLock)
            _udp.Send(datagram, datagram.Length, _relayEndpoint);
    }

    /// <summary>
    /// Blocks on each receive. Buffer timeouts are checked only after a datagram is handled, so a
    /// held frame can wait longer than 60 ms when traffic pauses. Other errors go to LastError and
    /// the loop retries after 1 ms.
    /// </summary>
    private void ReceiveLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var result = _udp.ReceiveAsync(_cts.Token).AsTask().GetAwaiter().GetResult();
                ProcessDatagram(result.Buffer);
                CheckBufferTimeouts();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _lastError = ex;
                Thread.Sleep(1);
            }
        }
    }

    private void ProcessDatagram(byte[] datagram)
    {
        // Anything shorter than header plus tag (39 bytes) cannot be a sealed datagram.
        if (datagram.Length < HeaderSize + Aead.TagSize)
            return;
        if (datagram[0] != (byte)'N' || datagram[1] != (byte)'U')
            return;

        var header = datagram.AsSpan(0, HeaderSize);
        byte stream = header[3];
        byte flags = header[4];
        byte fragmentIndex = header[5];
        byte fragmentCount = header[6];
        uint frameId = BinaryPrimitives.ReadUInt32BigEndian(header.Slice(7));
        int frameLength = (int)BinaryPrimitives.ReadUInt32BigEndian(header.Slice(11));
        long sequence = (long)BinaryPrimitives.ReadUInt64BigEndian(header.Slice(15));

        byte[]? payload;
        try
        {
            // The nonce is rebuilt from the header's sequence, so one authentication checks
            // header, sequence and payload together.
            payload = Aead.Decrypt(_recvKey, MakeNonce(sequence), header,
                datagram.AsSpan(HeaderSize));
        }
        catch
        {
            return; // autenticación fallida: se descarta silenciosamente
        }
        // A null result is handled like a thrown error: the datagram is dropped.
        if (payload is null)
            return;

        if (stream == StreamProbe)
        {
            ProbeReceived?.Invoke();
            return;
        }

        // Example: stream 1, frame 7 gives 0x0000000100000007, so equal frame ids on different
        // streams assemble apart.
        ulong key = ((ulong)stream << 32) | frameId;
        // The first datagram seen for a key, whether fragment or parity, fixes the fragment count
        // and frame length of that Assembly.
        var assembly = _assemblies.GetOrAdd(key, _ => new Assembly(fragmentCount, frameLength));

        if ((flags & FlagParity) != 0)
        {
            // Paridad: recupera el único fragmento faltante, si lo hay.
            assembly.SetParity(payload);
        }
        else
        {
            assembly.AddFragment(fragmentIndex, payload);
        }

        // Once the key is removed, a late duplicate opens a new Assembly. If that completes,
        // DeliverOrdered drops it as older than the expected frame.
        if (assembly.TryComplete(out var frame))
        {
            _assemblies.TryRemove(key, out _);
            // Partial frames older than the next one awaited would be dropped as late, so they are
            // let go instead of waiting for fragments that were lost.
            lock (_sync)
            {
                // _nextFrame is read before DeliverOrdered advances it, so the purge compares
                // against the id expected before this frame.
                if (_nextFrame.TryGetValue(stream, out var next))
                    foreach (var stale in _assemblies.Keys)
                        if (stale >> 32 == stream && (uint)stale < next)
                            _assemblies.TryRemove(stale, out _);
            }
            DeliverOrdered(stream, frameId, frame!);
        }
    }

    private readonly ConcurrentDictionary<ulong, Assembly> _assemblies = new();

    // Entrega ordenada por flujo con buffer ligero: si llega un frame posterior al
    // esperado, se retiene hasta 60 ms; si tras eso el esperado sigue sin llegar, salta adelante.
    private readonly Dictionary<byte, uint> _nextFrame = new();
    private readonly Dictionary<byte, SortedDictionary<uint, byte[]>> _buffered = new();
    private readonly Dictionary<byte, long> _bufferSince = new();
    private readonly object _sync = new();

    /// <summary>
    /// Every branch runs under _sync, so FrameReceived handlers run inside that lock on the receive
    /// loop, and a slow handler holds up all receiving.
    /// </summary>
    private void DeliverOrdered(byte stream, uint frameId, byte[] payload)
    {
        lock (_sync)
        {
            // The first frame seen on a stream sets the starting point, whatever its id.
            if (!_nextFrame.TryGetValue(stream, out var next))
            {
                _nextFrame[stream] = frameId + 1;
                OnFrame(stream, frameId, payload);
                FlushBuffered(stream);
                return;
            }

            if (frameId == next)
            {
                _nextFrame[stream] = frameId + 1;
                OnFrame(stream, frameId, payload);
                FlushBuffered(stream);
                return;
            }

            // Example: with 5 expected, frames 7 and then 8 are buffered. The hold timer starts
            // when 7 arrives, and TryAdd keeps that earlier time when 8 arrives.
            if (frameId > next)
            {
                if (!_buffered.TryGetValue(stream, out var pending))
                {
                    pending = new SortedDictionary<uint, byte[]>();
                    _buffered[stream] = pending;
                }
                pending[frameId] = payload;
                _bufferSince.TryAdd(stream, Environment.TickCount64);
            }
            // frameId menor que el esperado: tardío; se ignora (sin retransmisión).
        }
    }

    /// <summary>
    /// Callers hold _sync. With 6 expected and {6, 7, 9} buffered, it delivers 6 and 7 and leaves
    /// 9. The hold timestamp is cleared only when nothing remains; otherwise it keeps its original
    /// time.
    /// </summary>
    private void FlushBuffered(byte stream)
    {
        if (!_buffered.TryGetValue(stream, out var pending) || pending.Count == 0)
            return;

        uint next = _nextFrame[stream];
        while (pending.TryGetValue(next, out var payload))
        {
            pending.Remove(next);
            _nextFrame[stream] = next + 1;
            OnFrame(stream, next, payload);
            next++;
        }

        if (pending.Count == 0)
            _bufferSince.Remove(stream);
    }

    private void CheckBufferTimeouts()
    {
        lock (_sync)
        {
            // The keys are copied because FlushBuffered can remove entries from _bufferSince
            // during the loop.
            foreach (var stream in _bufferSince.Keys.ToList())
            {
                if (Environment.TickCount64 - _bufferSince[stream] > 60)
                {
                    // Se acabó la espera por el frame esperado: salta al más antiguo disponible.
                    if (_buffered[stream].Count > 0)
                    {
                        // Example: with 5 expected and {7, 8} buffered, 2 frames count as dropped,
                        // 7 and 8 are delivered, and 9 becomes expected.
                        uint minFrame = _buffered[stream].Keys.First();
                        Interlocked.Add(ref _framesDropped, Math.Max(0, (long)minFrame - _nextFrame[stream]));
                        _nextFrame[stream] = minFrame;
                        FlushBuffered(stream);
                    }
                    else
                    {
                        _bufferSince.Remove(stream);
                    }
                }
            }
        }
    }

    private void OnFrame(byte stream, uint frameId, byte[] payload)
    {
        Interlocked.Increment(ref _framesDelivered);
        Interlocked.Add(ref _bytesReceived, payload.Length);
        FrameReceived?.Invoke(stream, frameId, payload);
    }

    /// <summary>
    /// Updated with Interlocked on the receive loop and read with Interlocked from LossPermille and
    /// GetStats on other threads.
    /// </summary>
    private long _framesDelivered;
    private long _framesDropped;
    private long _bytesReceived;
    private Exception? _lastError;

    /// <summary>Frames perdidos definitivamente (ni rescatados por FEC), en tanto por mil del total.</summary>
    public int LossPermille
    {
        get
        {
            // Only frames skipped by the hold timeout count as dropped; late frames ignored by
            // DeliverOrdered do not. Example: 990 delivered and 10 dropped gives 10 * 1000 / 1000
            // = 10.
            var delivered = Interlocked.Read(ref _framesDelivered);
            var dropped = Interlocked.Read(ref _framesDropped);
            var total = delivered + dropped;
            return total == 0 ? 0 : (int)(dropped * 1000 / total);
        }
    }

    public (long FramesDelivered, long BytesReceived) GetStats()
        => (Interlocked.Read(ref _framesDelivered), Interlocked.Read(ref _bytesReceived));

    /// <summary>
    /// The 12-byte ChaCha20-Poly1305 nonce keeps its first 4 bytes zero and puts the big-endian
    /// sequence in the last 8.
    /// </summary>
    private static byte[] MakeNonce(long sequence)
    {
        var nonce = new byte[Aead.NonceSize];
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), (ulong)sequence);
        return nonce;
    }

    /// <summary>
    /// Cancelling first lets both loops see the token. Each wait is capped at 500 ms, and its
    /// errors are ignored.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _udp.Dispose();
        try { _receiveTask.Wait(500); } catch { }
        try { _keepAliveTask.Wait(500); } catch { }
    }

    /// <summary>
    /// Collects the fragments of one frame; used only from ProcessDatagram on the receive loop.
    /// </summary>
    private sealed class Assembly
    {
        private readonly int _fragmentCount;
        private readonly int _frameLength;
        private readonly byte[][] _fragments;
        private byte[]? _parity;
        private int _received;

        public Assembly(int fragmentCount, int frameLength)
        {
            _fragmentCount = fragmentCount;
            _frameLength = frameLength;
            _fragments = new byte[fragmentCount][];
        }

        /// <summary>
        /// Out-of-range indexes and repeated fragments are ignored, so _received counts distinct
        /// fragments.
        /// </summary>
        public void AddFragment(int index, byte[] data)
        {
            if (index < 0 || index >= _fragmentCount || _fragments[index] is not null)
                return;
            _fragments[index] = data;
            Interlocked.Increment(ref _received);
        }

        /// <summary>
        /// A later parity datagram for the same frame replaces the earlier one.
        /// </summary>
        public void SetParity(byte[] parity) => _parity = parity;

        public bool TryComplete(out byte[] payload)
        {
            payload = Array.Empty<byte>();
            if (_fragments.All(f => f is not null))
            {
                payload = Assemble();
                return true;
            }
            // Recovery needs the parity and exactly one missing fragment; with two or more
            // missing, the frame stays incomplete.
            if (_parity is not null && _received == _fragmentCount - 1)
            {
                int missing = Array.FindIndex(_fragments, f => f is null);
                var recovered = Recover(missing);
                if (recovered is null)
                    return false;
                _fragments[missing] = recovered;
                payload = Assemble();
                return true;
            }
            return false;
        }

        private byte[] Assemble()
        {
            // The length comes from the header's frame length, and fragment i is placed at i ×
            // FragmentCapacity.
            var buffer = new byte[_frameLength];
            for (int i = 0; i < _fragmentCount; i++)
            {
                var f = _fragments[i];
                int offset = i * FragmentCapacity;
                int take = Math.Min(f.Length, _frameLength - offset);
                if (take > 0)
                    Buffer.BlockCopy(f, 0, buffer, offset, take);
            }
            return buffer;
        }

        /// <summary>
        /// XOR of the parity with every other fragment, each zero-padded, leaves the missing
        /// fragment, which is cut to its real length. Example: for a 5000-byte frame missing
        /// fragment 3, offset 3783 and take min(1261, 1217) = 1217.
        /// </summary>
        private byte[]? Recover(int missing)
        {
            if (missing < 0 || _parity is null)
                return null;
            var xor = new byte[FragmentCapacity];
            for (int i = 0; i < _fragmentCount; i++)
            {
                if (i == missing)
                    continue;
                var f = _fragments[i];
                for (int b = 0; b < FragmentCapacity; b++)
                    xor[b] ^= b < f.Length ? f[b] : (byte)0;
            }
            for (int b = 0; b < FragmentCapacity; b++)
                xor[b] ^= _parity[b];

            int offset = missing * FragmentCapacity;
            int take = Math.Min(FragmentCapacity, _frameLength - offset);
            // An index that starts at or beyond the frame length leaves nothing to recover.
            if (take <= 0)
                return null;
            return xor.AsSpan(0, take).ToArray();
        }
    }
}
