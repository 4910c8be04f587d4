/*
 * Enumerates input event kinds and mouse buttons, and tags each value with its protobuf name.
 * Values are numbered implicitly from zero in declaration order.
 */
using Google.Protobuf.Reflection;

namespace Privedor.Core.Protocol.Input;

public enum InputKind {
    [OriginalName("MouseMove")] MouseMove,
    [OriginalName("MouseDown")] MouseDown,
    [OriginalName("MouseUp")] MouseUp,
    [OriginalName("MouseScroll")] MouseScroll,
    [OriginalName("KeyDown")] KeyDown,
    [OriginalName("KeyUp")] KeyUp,
}

/// <summary>
/// Left is 0, Right 1 and Middle 2, so reordering the members changes these numbers.
/// </summary>
public enum MouseButton {
    [OriginalName("Left")] Left,
    [OriginalName("Right")] Right,
    [OriginalName("Middle")] Middle,
}
