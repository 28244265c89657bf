/*
 * Runs a loopback Modbus TCP server for UI tests. It accepts one client, hands each request to a
 * DemoWire as a framed request and returns the reply in TCP form. The constructor binds a free
 * port, exposes it as Port and starts the worker. All work stops within 30 seconds through the
 * shared token, and Dispose cancels, stops the listener and waits for the worker.
 */
using Modbus.Core;
using System.Net;
using System.Net.Sockets;
using System.Buffers.Binary;

namespace ModbusStudio;

sealed class TcpUiFixture : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource lifetime = new(TimeSpan.FromSeconds(30));
    private readonly Task worker;
    public int Port { get; }

    public TcpUiFixture()
    {
        listener.Start();
        // Port 0 lets the OS choose, so the real port is read after Start.
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        worker = Task.Run(async () =>
        {
            using var peer = await listener.AcceptTcpClientAsync(lifetime.Token);
            using var demo = new DemoWire();
            var stream = peer.GetStream();
            while (!lifetime.IsCancellationRequested)
            {
                // The MBAP header's last two bytes hold the count of unit ID plus PDU bytes.
                var header = new byte[6];
                await stream.ReadExactlyAsync(header, lifetime.Token);
                var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
                if (length < 2 || length > 254) throw new IOException("Invalid test request");
                var body = new byte[length];
                await stream.ReadExactlyAsync(body, lifetime.Token);
                var unit = body[0];
                // The demo always gets unit 1, and the client's unit is restored at index 6 of the
                // reply.
                body[0] = 1;
                var raw = demo.Exchange(Protocol.Frame(body), lifetime.Token);
                var response = new byte[raw.Length + 4];
                header.CopyTo(response, 0);
                // The last two bytes of raw are dropped. A 7-byte raw reply gives an 11-byte
                // response with length 5.
                BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(4), (ushort)(raw.Length - 2));
                raw.AsSpan(0, raw.Length - 2).CopyTo(response.AsSpan(6));
                response[6] = unit;
                await stream.WriteAsync(response, lifetime.Token);
            }
        });
    }

    public void Dispose()
    {
        lifetime.Cancel();
        listener.Stop();
        try { worker.GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException or ObjectDisposedException) { }
        lifetime.Dispose();
    }
}
