/*
 * Listens on a UDP port for Art-Net packets and raises ArtDmxReceived for each valid ArtDmx
 * packet, with its universe, sequence, physical port, a copy of its DMX data and the sender. Start
 * creates the socket and cancellation source and launches ReceiveLoopAsync, which hands each
 * datagram to ParsePacket. Stop cancels the token, closes the socket and clears both fields, and
 * Dispose just calls Stop. Receive errors other than cancellation or disposal go to LogMessage,
 * and the loop keeps running.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ArtNetMediaBridge.Services;

public class ArtDmxReceivedEventArgs(int universe, byte sequence, byte physical, byte[] data, IPEndPoint remoteEndPoint) : EventArgs
{
    public int Universe { get; } = universe;
    public byte Sequence { get; } = sequence;
    public byte Physical { get; } = physical;
    public byte[] Data { get; } = data;
    public IPEndPoint RemoteEndPoint { get; } = remoteEndPoint;
}

public class ArtNetReceiverService : IDisposable
{
    private UdpClient? _udpClient;
    private CancellationTokenSource? _cts;
    private bool _isRunning;

    public event EventHandler<ArtDmxReceivedEventArgs>? ArtDmxReceived;
    public event EventHandler<string>? LogMessage;

    public bool IsRunning => _isRunning;

    public void Start(int port = 6454)
    {
        // A second Start while running is ignored, including its port argument.
        if (_isRunning)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        _udpClient = new UdpClient(port)
        {
            EnableBroadcast = true
        };

        _isRunning = true;
        LogMessage?.Invoke(this, $"Escutando Art-Net na porta UDP {port}.");

        // The loop runs on the thread pool, so ArtDmxReceived and LogMessage are raised off the UI
        // thread. The token is read here, so a Stop or restart before the task runs cannot change it.
        var token = _cts.Token;
        _ = Task.Run(() => ReceiveLoopAsync(token));
    }

    public void Stop()
    {
        if (!_isRunning)
        {
            return;
        }

        // The flag is cleared first, so a repeated Stop or Dispose returns early.
        _isRunning = false;

        try
        {
            _cts?.Cancel();
            _udpClient?.Close();
            _udpClient?.Dispose();
        }
        catch
        {
            // Ignored during shutdown.
        }
        finally
        {
            _udpClient = null;
            _cts?.Dispose();
            _cts = null;
        }

        LogMessage?.Invoke(this, "Recepção Art-Net parada.");
    }

    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        // If Stop cleared the client before this task began, the loop exits at once.
        if (_udpClient is null)
        {
            return;
        }

        while (!token.IsCancellationRequested)
        {
            try
            {
                // Cancelling the token ends the wait with OperationCanceledException, and closing
                // the socket in Stop can raise ObjectDisposedException instead; both end the loop.
                UdpReceiveResult result = await _udpClient.ReceiveAsync(token);
                ParsePacket(result.Buffer, result.RemoteEndPoint);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and the loop waits for the next datagram.
                LogMessage?.Invoke(this, $"Erro Art-Net: {ex.Message}");
            }
        }
    }

    private void ParsePacket(byte[] buffer, IPEndPoint remote)
    {
        // Eighteen bytes cover the fixed ArtDmx header, so the index reads below cannot go out of
        // range.
        if (buffer.Length < 18)
        {
            return;
        }

        string header = Encoding.ASCII.GetString(buffer, 0, 8);
        if (!string.Equals(header, "Art-Net\0", StringComparison.Ordinal))
        {
            return;
        }

        // The opcode is little-endian: bytes 0x00, 0x50 give 0x5000, the ArtDmx opcode.
        int opCode = buffer[8] | (buffer[9] << 8);
        if (opCode != 0x5000)
        {
            return;
        }

        byte sequence = buffer[12];
        byte physical = buffer[13];
        int universe = buffer[14] | (buffer[15] << 8);
        // Unlike the universe, the data length is big-endian: bytes 0x02, 0x00 give 512.
        int length = (buffer[16] << 8) | buffer[17];

        // Packets that declare fewer than 2 data bytes, or hold fewer than they declare, are
        // dropped. Trailing extra bytes are ignored.
        if (length < 2 || buffer.Length < 18 + length)
        {
            return;
        }

        // The data is copied, so handlers get only the DMX slots, not the whole datagram.
        byte[] data = new byte[length];
        Buffer.BlockCopy(buffer, 18, data, 0, length);

        ArtDmxReceived?.Invoke(this, new ArtDmxReceivedEventArgs(universe, sequence, physical, data, remote));
    }

    public void Dispose()
    {
        Stop();
    }
}
