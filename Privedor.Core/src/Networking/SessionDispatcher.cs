/*
 * Runs a receive loop on a SecureSession and hands each payload to the handler registered for its
 * message type, dropping types that have none.
 */
using System.Collections.Concurrent;
using Privedor.Core.Protocol;

namespace Privedor.Core.Networking;

public sealed class SessionDispatcher
{
    private readonly SecureSession _session;
    private readonly ConcurrentDictionary<MessageType, Action<byte[]>> _handlers = new();

    public SessionDispatcher(SecureSession session)
    {
        _session = session;
    }

    /// <summary>
    /// Registering again for the same type replaces the earlier handler.
    /// </summary>
    public void On(MessageType type, Action<byte[]> handler) => _handlers[type] = handler;

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var (type, payload) = await _session.ReceiveAsync(ct);
            if (_handlers.TryGetValue(type, out var handler))
                handler(payload);
        }
    }
}
