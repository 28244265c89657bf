/*
 * Sends Modbus reads and writes over an IWire, which it disposes, and counts sent, received and
 * failed exchanges along with the last round-trip time. Read retries timeouts and IO errors up to
 * the retry count, pausing 50 ms between attempts; Write tries once. Each frame is traced once:
 * forwarded from an ITrafficWire, or raised here as TX and RX otherwise.
 */
using System.Diagnostics;

namespace Modbus.Core;

public sealed class ModbusClient : IDisposable
{
    private readonly IWire wire;
    private readonly int retries;
    public event Action<string, byte[]>? Trace;
    public int Sent { get; private set; }
    public int Received { get; private set; }
    public int Errors { get; private set; }
    public double LastMs { get; private set; }

    public ModbusClient(IWire wire, int retries = 0)
    {
        this.wire = wire;
        this.retries = retries;
        // The lambda reads Trace at each call, so handlers added after construction still get the
        // wire's frames.
        if (wire is ITrafficWire traffic)
            traffic.Trace += (direction, frame) => Trace?.Invoke(direction, frame);
    }

    public ushort[] Read(int unit, int fc, int address, int count, CancellationToken token)
    {
        var request = Protocol.Read(unit, fc, address, count, wire.IsTcp);
        // With retries = 1 there are two attempts. Cancellation exceptions fall outside the filter
        // and end the loop.
        for (int attempt = 0; ; attempt++)
            try { return Protocol.DecodeRead(Exchange(request, token), fc, count); }
            catch (ModbusException) { throw; }
            catch (Exception ex) when (ex is TimeoutException or IOException && attempt < retries)
            {
                // Retry transport failures only; protocol exceptions and malformed responses are terminal.
                token.ThrowIfCancellationRequested();
                // WaitOne returns true once the token is cancelled, which cuts the pause short.
                if (token.WaitHandle.WaitOne(50)) token.ThrowIfCancellationRequested();
            }
    }

    public void Write(int unit, int fc, int address, ushort[] values, CancellationToken token = default)
    {
        var request = Protocol.Write(unit, fc, address, values, wire.IsTcp);
        Protocol.ValidateWrite(request, Exchange(request, token));
    }

    private byte[] Exchange(byte[] request, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            // A failed attempt still counts as sent and adds one error. Received grows only after
            // the reply passes Validate, and LastMs is set even on failure.
            Sent++;
            if (wire is not ITrafficWire) Trace?.Invoke("TX", request);
            var response = wire.Exchange(request, token);
            if (wire is not ITrafficWire) Trace?.Invoke("RX", response);
            Protocol.Validate(response, request[0], request[1]);
            Received++;
            return response;
        }
        catch { Errors++; throw; }
        finally { LastMs = clock.Elapsed.TotalMilliseconds; }
    }

    public void Dispose() => wire.Dispose();
}
