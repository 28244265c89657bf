/*
 * Sends Modbus requests, built as RTU frames with a CRC, to a device over Modbus TCP and returns
 * each reply rebuilt as an RTU frame. The CRC is removed and a 6-byte MBAP header (transaction ID,
 * protocol ID, length) is added. The reply's header is then checked, and a CRC is appended so the
 * shared RTU validation and decoding can check it. One socket is opened lazily and reused, and it
 * is dropped after any failed exchange. The next exchange reconnects. An exchange lock serializes
 * callers, while a separate connection lock lets Dispose run from another thread.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
namespace Modbus.Core;

/// <summary>Connection, timeout and retry settings for Modbus TCP.</summary>
public record TcpSettings
{
    public string Host { get; init; } = "192.168.1.100";
    public int Port { get; init; } = 502;
    public int Timeout { get; init; } = 1000;
    public int ConnectTimeout { get; init; } = 3000;
    public int Retries { get; init; } = 1;

    /// <summary>Reject malformed endpoints before any socket is opened.</summary>
    public void Validate()
    {
        // A null host becomes empty and fails the length check. Surrounding spaces are ignored
        // here and again when connecting.
        string host = Host?.Trim() ?? "";
        if (host.Length is < 1 or > 253 || (!IPAddress.TryParse(host, out _) && Uri.CheckHostName(host) != UriHostNameType.Dns))
            throw new ArgumentException("Enter a valid IPv4 / IPv6 address or DNS host name, without a URL or port.");
        if (Port is < 1 or > 65535 || Timeout is < 50 or > 30_000 || ConnectTimeout is < 50 or > 30_000 || Retries is < 0 or > 5)
            throw new ArgumentException("TCP port must be 1–65535, timeouts 50–30000 ms and read retries 0–5.");
    }
}

/// <summary>One reusable Modbus TCP session; the connection is closed after any failed exchange.</summary>
public sealed class TcpWire : ITrafficWire
{
    private readonly TcpSettings settings;
    private readonly SemaphoreSlim exchangeLock = new(1, 1);
    /// <summary>Guards <see cref="connection"/> and <see cref="disposed"/> against a Dispose from another thread.</summary>
    private readonly Lock connectionLock = new();
    private TcpClient? connection;
    private bool disposed;
    private ushort transaction;

    public bool IsTcp => true;
    public event Action<string, byte[]>? Trace;

    /// <summary>
    /// Validates and connects eagerly, so a bad setting or an unreachable host fails construction
    /// rather than the first exchange.
    /// </summary>
    public TcpWire(TcpSettings settings, CancellationToken token = default)
    {
        settings.Validate();
        this.settings = settings;
        Connect(token);
    }

    private void Connect(CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Does nothing while a socket is held. After CloseConnection has cleared it, this opens a
        // fresh one.
        if (connection is not null) return;
        token.ThrowIfCancellationRequested();
        var client = new TcpClient { NoDelay = true };
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
        attempt.CancelAfter(settings.ConnectTimeout);
        // The disposed check under the lock catches a Dispose that ran during the connect. The
        // throw lands in the catch-all below, which disposes the new client instead of storing it.
        try { client.ConnectAsync(settings.Host.Trim(), settings.Port, attempt.Token).AsTask().GetAwaiter().GetResult(); lock (connectionLock) { ObjectDisposedException.ThrowIf(disposed, this); connection = client; } }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { client.Dispose(); throw new TimeoutException("TCP connection timed out. Check the IP address, port and network route."); }
        catch (SocketException error) { client.Dispose(); throw new IOException("TCP connection failed: " + error.Message, error); }
        catch { client.Dispose(); throw; }
    }

    public byte[] Exchange(byte[] request, CancellationToken token)
    {
        // Waits outside the try so the finally releases only a lock that was actually acquired.
        exchangeLock.Wait(token);
        try
        {
        ObjectDisposedException.ThrowIf(disposed, this);
        token.ThrowIfCancellationRequested();
        if (request.Length is < 5 or > 256) throw new ArgumentException("Invalid internal Modbus request length.");
        // Checks the request's own CRC. Frames shorter than 5 bytes are already rejected above.
        Protocol.Validate(request, request[0], request[1]);
        Connect(token);

        using var operation = CancellationTokenSource.CreateLinkedTokenSource(token);
        operation.CancelAfter(settings.Timeout);
        try
        {
            NetworkStream stream = (connection ?? throw new ObjectDisposedException(nameof(TcpWire))).GetStream();
            ushort id = ++transaction;
            // Six header bytes plus the request without its 2-byte CRC. The protocol ID bytes stay
            // zero from array creation. For example, an 8-byte read request gives a 12-byte ADU
            // whose length field is 6.
            var adu = new byte[request.Length + 4];
            BinaryPrimitives.WriteUInt16BigEndian(adu, id);
            BinaryPrimitives.WriteUInt16BigEndian(adu.AsSpan(4), (ushort)(request.Length - 2));
            request.AsSpan(0, request.Length - 2).CopyTo(adu.AsSpan(6));
            // Trace receives the full ADU including the MBAP header. RX is raised before the unit
            // check, so mismatched replies are traced too.
            Trace?.Invoke("TX", adu);
            stream.WriteAsync(adu, operation.Token).AsTask().GetAwaiter().GetResult();

            var header = new byte[6];
            stream.ReadExactlyAsync(header, operation.Token).AsTask().GetAwaiter().GetResult();
            if (BinaryPrimitives.ReadUInt16BigEndian(header) != id) throw new IOException("TCP response transaction ID does not match the pending request.");
            if (BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) != 0) throw new IOException("TCP response protocol ID is not Modbus (0).");
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
            // Length covers unit ID + PDU; a PDU is at most 253 bytes, giving a 260-byte ADU.
            if (length is < 2 or > 254) throw new IOException("Invalid TCP response length; the maximum Modbus TCP ADU is 260 bytes.");
            var response = new byte[6 + length];
            header.CopyTo(response, 0);
            stream.ReadExactlyAsync(response.AsMemory(6), operation.Token).AsTask().GetAwaiter().GetResult();
            Trace?.Invoke("RX", response);
            if (response[6] != request[0]) throw new IOException("TCP response unit ID does not match the requested unit.");

            var pdu = response.AsSpan(6).ToArray();
            // Appending a CRC turns unit ID plus PDU into an RTU-shaped frame, so
            // Protocol.Validate and DecodeRead can be reused unchanged.
            var validated = Protocol.Frame(pdu);
            // An exception response from the device is returned to the caller as is.
            try { Protocol.Validate(validated, request[0], request[1]); }
            catch (ModbusException) { return validated; }
            if (request[1] is >= 1 and <= 4)
            {
                // Called only for its length checks; the decoded values are discarded. The
                // quantity comes from request bytes 4–5.
                Protocol.DecodeRead(validated, request[1], BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(4)));
            }
            else Protocol.ValidateWrite(request, validated);
            return validated;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Bytes from the abandoned reply may still arrive on this stream, so the socket is
            // dropped and the next call reconnects.
            CloseConnection();
            throw new TimeoutException("TCP response timed out. Check the unit ID and device settings. Read back a timed-out write before retrying it.");
        }
        catch (SocketException error)
        {
            CloseConnection();
            throw new IOException("TCP exchange failed: " + error.Message, error);
        }
        catch
        {
            CloseConnection();
            throw;
        }
        }
        finally { exchangeLock.Release(); }
    }

    /// <summary>
    /// Clearing the field is what makes Connect open a new socket.
    /// </summary>
    private void CloseConnection()
    {
        connection?.Dispose();
        connection = null;
    }

    public void Dispose()
    {
        // Dispose does not take the exchange lock; the connection lock keeps a connect that
        // finishes afterwards from storing its socket.
        lock (connectionLock) { disposed = true; CloseConnection(); }
    }
}
