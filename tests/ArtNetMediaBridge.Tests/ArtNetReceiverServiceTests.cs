/*
 * Starts the receiver on a free loopback UDP port and sends three malformed ArtDmx datagrams
 * followed by one valid one. It then checks that ArtDmxReceived fired exactly once, for the valid
 * packet, with the right universe, sequence, channel data and sender address.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ArtNetMediaBridge.Services;
using Xunit;

namespace ArtNetMediaBridge.Tests;

public class ArtNetReceiverServiceTests
{
    /// <summary>
    /// Builds an 18-byte header followed by the data: the ID at 0, the opcode low byte first at 8,
    /// 14 at 11, the sequence at 12, the universe low byte first at 14 and the length high byte
    /// first at 16. For example, universe 0x0102 becomes the bytes 0x02 then 0x01.
    /// </summary>
    private static byte[] ArtDmx(int universe, byte sequence, byte[] data, string id = "Art-Net\0", int opCode = 0x5000, int? declaredLength = null)
    {
        // The declared length can differ from the number of data bytes actually appended, which is
        // how a length field that runs past the datagram is produced.
        var length = declaredLength ?? data.Length;
        var packet = new byte[18 + data.Length];
        Encoding.ASCII.GetBytes(id).CopyTo(packet, 0);
        packet[8] = (byte)(opCode & 0xFF);
        packet[9] = (byte)(opCode >> 8);
        packet[11] = 14;
        packet[12] = sequence;
        packet[14] = (byte)(universe & 0xFF);
        packet[15] = (byte)(universe >> 8);
        packet[16] = (byte)(length >> 8);
        packet[17] = (byte)(length & 0xFF);
        data.CopyTo(packet, 18);
        return packet;
    }

    private static int FreeUdpPort()
    {
        // Binding to port 0 lets the operating system pick a free port, and disposing the probe
        // releases that port for the receiver.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    [Fact]
    public async Task Valid_ArtDmx_is_raised_and_malformed_datagrams_are_dropped()
    {
        var port = FreeUdpPort();
        var received = new List<ArtDmxReceivedEventArgs>();
        var validArrived = new TaskCompletionSource();
        using var receiver = new ArtNetReceiverService();
        receiver.ArtDmxReceived += (_, e) =>
        {
            lock (received) received.Add(e);
            if (e.Universe == 0x0102) validArrived.TrySetResult();
        };
        receiver.Start(port);

        using var sender = new UdpClient();
        var target = new IPEndPoint(IPAddress.Loopback, port);
        var channels = new byte[] { 255, 128, 0, 7 };
        // Wrong ID, wrong opcode, and a length past the end of the datagram come first; only the
        // valid packet sent last may reach the handler.
        await sender.SendAsync(ArtDmx(1, 1, channels, id: "Art-Xet\0"), target);
        await sender.SendAsync(ArtDmx(2, 2, channels, opCode: 0x2000), target);
        await sender.SendAsync(ArtDmx(3, 3, channels, declaredLength: 512), target);
        await sender.SendAsync(ArtDmx(0x0102, 42, channels), target);

        await validArrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The pause lets any late datagram still raise the event before Assert.Single counts the
        // list.
        await Task.Delay(200);

        var packet = Assert.Single(received);
        Assert.Equal(0x0102, packet.Universe);
        Assert.Equal(42, packet.Sequence);
        Assert.Equal(channels, packet.Data);
        Assert.Equal(IPAddress.Loopback, packet.RemoteEndPoint.Address);
    }
}
