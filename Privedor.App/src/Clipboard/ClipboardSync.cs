using System.Text;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Privedor.Core.Networking;
using Privedor.Core.Protocol;

namespace Privedor.App.Clipboard;

/// <summary>
/// Clipboard text both ways over MessageType.Clipboard (UTF-8). Text received from the peer is
/// remembered, so the monitor does not send it back; the monitor sends only text that changed on
/// this side since its last read.
/// </summary>
public sealed class ClipboardSync
{
    private readonly SecureSession _session;
    private readonly TopLevel _topLevel;
    private string? _lastText;
    private string? _lastRead;

    public ClipboardSync(SecureSession session, TopLevel topLevel)
    {
        _session = session;
        _topLevel = topLevel;
    }

    public void AttachTo(SessionDispatcher dispatcher)
    {
        dispatcher.On(MessageType.Clipboard, data =>
        {
            var text = Encoding.UTF8.GetString(data);
            _lastText = text;
            Dispatcher.UIThread.Post(async () =>
            {
                if (_topLevel.Clipboard is { } clipboard)
                    await clipboard.SetTextAsync(text);
            });
        });
    }

    /// <summary>Sends the local clipboard text whenever it changes, polling twice a second.</summary>
    public async Task RunMonitorAsync(CancellationToken ct)
    {
        _lastRead = await ReadAsync();
        _lastText ??= _lastRead;
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(500, ct);
            var text = await ReadAsync();
            // A read equal to the last one has not changed here, even while the peer's text waits
            // to be set; once set, the peer's text is remembered as read but not sent back.
            if (string.IsNullOrEmpty(text) || text == _lastRead)
                continue;
            _lastRead = text;
            if (text == _lastText)
                continue;
            _lastText = text;
            await _session.SendAsync(MessageType.Clipboard, Encoding.UTF8.GetBytes(text), ct: ct);
        }
    }

    private Task<string?> ReadAsync() => Dispatcher.UIThread.InvokeAsync(async () =>
        _topLevel.Clipboard is { } clipboard ? await clipboard.TryGetTextAsync() : null);
}
