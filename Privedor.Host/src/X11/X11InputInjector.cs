using Privedor.Core.Protocol.Input;

namespace Privedor.Host.X11;

/// <summary>
/// Applies a client's InputEvent through XTest: the normalized position lands inside the streamed
/// monitor's rectangle, buttons 1-3 and the wheel (4 up, 5 down), keys through X11KeyMap.
/// </summary>
public sealed class X11InputInjector : IDisposable
{
    private readonly IntPtr _display;
    private readonly object _gate = new();

    public X11InputInjector() => _display = X11Native.Open();

    public void Apply(InputEvent input, int left, int top, int width, int height)
    {
        lock (_gate)
        {
            switch (input.Kind)
            {
                case InputKind.MouseMove:
                    Move(input, left, top, width, height);
                    break;
                case InputKind.MouseDown:
                case InputKind.MouseUp:
                    Move(input, left, top, width, height);
                    var button = input.Button switch { MouseButton.Right => 3u, MouseButton.Middle => 2u, _ => 1u };
                    X11Native.XTestFakeButtonEvent(_display, button, input.Kind == InputKind.MouseDown, 0);
                    break;
                case InputKind.MouseScroll:
                    var wheel = input.ScrollDelta > 0 ? 4u : 5u;
                    for (var i = 0; i < Math.Abs(input.ScrollDelta); i++)
                    {
                        X11Native.XTestFakeButtonEvent(_display, wheel, true, 0);
                        X11Native.XTestFakeButtonEvent(_display, wheel, false, 0);
                    }
                    break;
                case InputKind.KeyDown:
                case InputKind.KeyUp:
                    if (!X11KeyMap.TryGetKeysym((ushort)input.KeyCode, out var keysym))
                        return;
                    var keycode = X11Native.XKeysymToKeycode(_display, keysym);
                    if (keycode == 0)
                        return;
                    X11Native.XTestFakeKeyEvent(_display, keycode, input.Kind == InputKind.KeyDown, 0);
                    break;
            }
            X11Native.XFlush(_display);
        }
    }

    private void Move(InputEvent input, int left, int top, int width, int height)
    {
        var x = left + (int)Math.Clamp(input.NormalizedX * width, 0, width - 1);
        var y = top + (int)Math.Clamp(input.NormalizedY * height, 0, height - 1);
        X11Native.XTestFakeMotionEvent(_display, -1, x, y, 0);
    }

    public void Dispose() => X11Native.XCloseDisplay(_display);
}
