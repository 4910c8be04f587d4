using System.Threading.Channels;
using Google.Protobuf;
using Privedor.Core.Networking;
using Privedor.Core.Protocol;
using Privedor.Core.Protocol.Input;

namespace Privedor.Client.Input;

/// <summary>
/// Backpressure explícito: un canal acotado con política DropOldest. Si el
/// cliente genera eventos más rápido de lo que el socket drena (red degradada),
/// se descartan los más antiguos en vez de crecer sin límite. Esto evita que la
/// latencia suba por una cola ilimitada de mouse-move anticuados: en input sólo
/// importa el último estado, no la historia.
/// </summary>
public sealed class InputSender
{
    private readonly SecureSession _session;
    private readonly Channel<InputEvent> _channel;
    public bool Enabled { get; set; } = true;

    public InputSender(SecureSession session, int capacity = 512)
    {
        _session = session;
        // DropOldest lets TryWrite always succeed, so a full queue silently loses its oldest
        // events rather than blocking.
        _channel = Channel.CreateBounded<InputEvent>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest
        });
    }

    public void Enqueue(InputEvent input)
    {
        // Events are dropped while disabled, not held back, so none of them are sent once it is
        // enabled again.
        if (!Enabled)
        {
            return;
        }
        _channel.Writer.TryWrite(input);
    }

    public async Task RunAsync(CancellationToken ct)
    {
        await foreach (var input in _channel.Reader.ReadAllAsync(ct))
        {
            // Events are sent one at a time in order. Cancelling stops both the read and any send
            // in progress.
            await _session.SendAsync(MessageType.Input, input.ToByteArray(), ct: ct);
        }
    }
}
