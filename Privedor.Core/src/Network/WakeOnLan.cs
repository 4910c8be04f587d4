using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Privedor.Core.Network;

/// <summary>Wake-on-LAN: the magic packet is 6 bytes of 0xFF and the MAC repeated 16 times.</summary>
public static class WakeOnLan
{
    /// <summary>Accepts "00:11:22:33:44:55", "00-11-22-33-44-55" or "001122334455".</summary>
    public static byte[] ParseMac(string text)
    {
        var hex = text.Replace(":", "").Replace("-", "").Trim();
        if (hex.Length != 12 || !hex.All(Uri.IsHexDigit))
            throw new FormatException($"MAC no válida: {text}");
        return Enumerable.Range(0, 6).Select(i => byte.Parse(hex.AsSpan(i * 2, 2), NumberStyles.HexNumber)).ToArray();
    }

    public static void Send(byte[] mac, string address, int port)
    {
        var packet = new byte[6 + 16 * 6];
        Array.Fill(packet, (byte)0xFF, 0, 6);
        for (var i = 0; i < 16; i++)
            mac.CopyTo(packet, 6 + i * 6);
        using var udp = new UdpClient { EnableBroadcast = true };
        udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Parse(address), port));
    }
}
