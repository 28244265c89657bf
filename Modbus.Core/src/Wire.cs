/*
 * IWire exchanges one request for one response frame and reports itself as not TCP unless IsTcp is
 * overridden. SerialWire opens its port on construction. For each exchange it waits out the
 * inter-frame silence since the previous one, clears stale input and writes. It then optionally
 * strips the local echo and reads a frame whose length it learns from the first three bytes.
 * lastEnd carries the end time from one call to the next.
 */
using System.Diagnostics;
using System.IO.Ports;

namespace Modbus.Core;

public interface IWire : IDisposable
{
    byte[] Exchange(byte[] request, CancellationToken token);

    public bool IsTcp => false;
}

public sealed class SerialWire : IWire
{
    private readonly SerialPort port;
    private readonly SerialSettings settings;
    private long lastEnd;

    public SerialWire(SerialSettings settings)
    {
        settings.Validate();
        this.settings = settings;
        // ReadTimeout remains a capped poll interval; total request timeout is enforced with a monotonic clock below.
        port = new SerialPort(settings.Port, settings.Baud, Enum.Parse<Parity>(settings.Parity), settings.DataBits, Enum.Parse<System.IO.Ports.StopBits>(settings.StopBits))
            { ReadTimeout = 25, WriteTimeout = settings.Timeout, Handshake = Enum.Parse<Handshake>(settings.Handshake), DtrEnable = settings.Dtr };
        // Under the RTS handshakes the port drives RTS itself, so the setting is applied only
        // otherwise.
        if (port.Handshake is not (Handshake.RequestToSend or Handshake.RequestToSendXOnXOff))
            port.RtsEnable = settings.Rts;
        // A failed Open disposes the port and rethrows the original exception to the caller.
        try { port.Open(); } catch { port.Dispose(); throw; }
    }

    public byte[] Exchange(byte[] request, CancellationToken token)
    {
        // Character length in bits: 8 data bits, even parity and one stop bit give 1 + 8 + 1 + 1 =
        // 11.
        double bitTimes = 1 + settings.DataBits + (settings.Parity == nameof(Parity.None) ? 0 : 1) +
            (settings.StopBits == nameof(System.IO.Ports.StopBits.Two) ? 2 : settings.StopBits == nameof(System.IO.Ports.StopBits.OnePointFive) ? 1.5 : 1);
        // This is 3.5 characters in ms, fixed at 1.75 above 19200 baud and never below GapMs. At
        // 9600 baud with 11 bits it is 3500 * 11 / 9600 ≈ 4.0 ms, so the 5 ms default gap wins.
        double silenceMs = Math.Max(settings.GapMs, settings.Baud > 19200 ? 1.75 : 3500 * bitTimes / settings.Baud);
        // lastEnd is 0 before the first exchange, so the first request is sent at once.
        while (lastEnd != 0 && Stopwatch.GetElapsedTime(lastEnd).TotalMilliseconds < silenceMs)
        { token.ThrowIfCancellationRequested(); Thread.Sleep(1); }
        token.ThrowIfCancellationRequested();
        // Drops bytes left over from an earlier late reply so they are not read as this response.
        port.DiscardInBuffer();
        try
        {
            port.Write(request, 0, request.Length);
            var clock = Stopwatch.StartNew();
            int Read()
            {
                // The deadline runs from the end of the write and covers the echo and the reply
                // together. Each ReadByte blocks for up to 25 ms, so the timeout can overrun by
                // about that much.
                while (clock.ElapsedMilliseconds < settings.Timeout)
                {
                    token.ThrowIfCancellationRequested();
                    try { return port.ReadByte(); } catch (TimeoutException) { continue; }
                }
                throw new TimeoutException("Response timed out. Check A/B wiring, device power, unit ID and serial settings.");
            }
            if (settings.LocalEcho)
                // Adapter loopback is removed only after the complete request has been echoed unchanged.
                for (int i = 0; i < request.Length; i++)
                    if (Read() != request[i]) throw new IOException("Local echo does not match the request. Disable local echo removal.");
            var frame = new List<byte> { (byte)Read(), (byte)Read(), (byte)Read() };
            // Exception responses are unit + function + exception code + CRC. Normal responses with known lengths need only one byte-count byte after the fixed header.
            int expected = (frame[1] & 0x80) != 0 ? 5 : frame[1] is >= 1 and <= 4 ? frame[2] + 5 : 8;
            // A byte count up to 255 would allow 260 bytes, above the 256-byte RTU limit.
            if (expected > 256) throw new IOException("Invalid RTU frame length.");
            while (frame.Count < expected) frame.Add((byte)Read());
            return [.. frame];
        }
        finally { lastEnd = Stopwatch.GetTimestamp(); }
    }

    public void Dispose() => port.Dispose();
}
