/*
 * Tests the Modbus core from the wire up: the demo device's tables, RTU over a pseudo-terminal
 * pair, Modbus TCP against a loopback responder, protocol encoding and checks, client retry
 * counts, value decoding, CSV cells, port classification and ordering, and settings validation.
 * The RTU and TCP fixtures both put DemoWire behind a real transport, so the same demo tables
 * answer on every path.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Modbus.Core;
using Xunit;

namespace Modrelix.Tests;

public class DemoDeviceTests
{
    [Fact]
    public void ReadsAllTablesAndReadsBackEveryWrite()
    {
        using var client = new ModbusClient(new DemoWire());
        // Each demo holding register holds its own address, which the RTU and TCP tests below also
        // rely on.
        Assert.Equal(new ushort[] { 10, 11, 12 }, client.Read(1, 3, 10, 3, default));
        Assert.Equal(new ushort[] { 200, 201 }, client.Read(1, 4, 0, 2, default));
        Assert.Equal(new ushort[] { 1, 0, 1 }, client.Read(1, 2, 0, 3, default));
        Assert.Equal(new ushort[] { 0, 0 }, client.Read(1, 1, 0, 2, default));

        // FC5 sets coil 0, FC15 sets coils 1 to 3, FC6 sets register 100, and FC16 sets registers
        // 101 and 102.
        client.Write(1, 5, 0, [1]);
        client.Write(1, 15, 1, [0, 1, 1]);
        client.Write(1, 6, 100, [4321]);
        client.Write(1, 16, 101, [7, 8]);
        Assert.Equal(new ushort[] { 1, 0, 1, 1 }, client.Read(1, 1, 0, 4, default));
        Assert.Equal(new ushort[] { 4321, 7, 8 }, client.Read(1, 3, 100, 3, default));
    }
}

public class ModbusRtuTests
{
    /// <summary>
    /// Plays a serial device on the master side of a pseudo-terminal pair. The client opens the
    /// slave path as its port, so SerialWire runs on a real tty without hardware. The libc calls
    /// limit this to POSIX systems.
    /// </summary>
    sealed class PtyDevice : IDisposable
    {
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc")] static extern int close(int fd);

        readonly int master;
        readonly bool echo;
        readonly DemoWire demo = new();
        public string SlavePath { get; }

        public PtyDevice(bool echo)
        {
            this.echo = echo;
            master = posix_openpt(0x102); // O_RDWR | O_NOCTTY
            // grantpt and unlockpt must both succeed before the slave side can be opened; ptsname
            // then gives its path.
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) throw new IOException("No pty pair.");
            SlavePath = Marshal.PtrToStringAnsi(ptsname(master))!;
        }

        /// <summary>Answers on the master side once the slave is open; it ends when the slave closes.</summary>
        public void Start() => new Thread(Serve) { IsBackground = true }.Start();

        void Serve()
        {
            var pending = new List<byte>();
            var buffer = new byte[256];
            while (true)
            {
                // One read may hold part of a request or several requests, so bytes are gathered
                // in pending and cut into whole requests.
                var count = (int)read(master, buffer, buffer.Length);
                if (count <= 0) return;
                pending.AddRange(buffer.Take(count));
                // A request is 8 bytes, or 9 plus its byte count for FC15 and FC16.
                int Length() => pending[1] is 15 or 16 ? 9 + pending[6] : 8;
                // The 8-byte check comes first so that Length can read pending[6], the byte count.
                // For example, an FC16 write of two registers carries 4 data bytes and is 9 + 4 =
                // 13 bytes long.
                while (pending.Count >= 8 && pending.Count >= Length())
                {
                    var request = pending.Take(Length()).ToArray();
                    pending.RemoveRange(0, request.Length);
                    // With echo on, the request is sent back ahead of the reply, so the client has
                    // to drop those bytes before reading the reply.
                    if (echo) write(master, request, request.Length);
                    // A TimeoutException from the demo wire means the unit is silent. Nothing is
                    // written back, and the client's own timeout fires.
                    try { var reply = demo.Exchange(request, default); write(master, reply, reply.Length); }
                    catch (TimeoutException) { }
                }
            }
        }

        public void Dispose() => close(master);
    }

    static (PtyDevice, ModbusClient) Open(bool echo, int timeout = 500)
    {
        var device = new PtyDevice(echo);
        var client = new ModbusClient(new SerialWire(new SerialSettings { Port = device.SlavePath, Timeout = timeout, LocalEcho = echo }));
        device.Start();
        return (device, client);
    }

    [Fact]
    public void ReadsAndWritesOverSerialLine()
    {
        var (device, client) = Open(echo: false);
        using (device) using (client)
        {
            Assert.Equal(new ushort[] { 5, 6 }, client.Read(1, 3, 5, 2, default));
            client.Write(1, 16, 5, [77, 78]);
            Assert.Equal(new ushort[] { 77, 78 }, client.Read(1, 3, 5, 2, default));
        }
    }

    [Fact]
    public void RemovesLocalEcho()
    {
        var (device, client) = Open(echo: true);
        using (device) using (client)
            Assert.Equal(new ushort[] { 9 }, client.Read(1, 3, 9, 1, default));
    }

    [Fact]
    public void SilentUnitTimesOut()
    {
        // Unit 2 gets no reply from the demo device, so the short timeout ends the read with a
        // TimeoutException.
        var (device, client) = Open(echo: false, timeout: 100);
        using (device) using (client)
            Assert.Throws<TimeoutException>(() => client.Read(2, 3, 0, 1, default));
    }
}

public class ModbusTcpTests
{
    /// <summary>A loopback Modbus TCP device; the handler turns each request's MBAP header and PDU into a reply.</summary>
    sealed class Responder : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back after Start.
        /// </summary>
        readonly TcpListener listener = new(IPAddress.Loopback, 0);
        public int Port { get; }

        public Responder(Func<byte[], byte[], byte[]>? handler = null)
        {
            handler ??= Demo;
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(async () =>
            {
                using var peer = await listener.AcceptTcpClientAsync();
                var stream = peer.GetStream();
                while (true)
                {
                    // The MBAP header is 6 bytes. Its big-endian length at offset 4 counts the
                    // unit byte and the PDU that follow it.
                    var header = new byte[6];
                    await stream.ReadExactlyAsync(header);
                    var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4))];
                    await stream.ReadExactlyAsync(body);
                    await stream.WriteAsync(handler(header, body));
                }
            });
        }

        readonly DemoWire demo = new();
        byte[] Demo(byte[] header, byte[] body)
        {
            // DemoWire answers unit 1, so the unit is swapped to 1 for the demo exchange and
            // restored in the reply. This is how reads from unit 255 work over TCP.
            var unit = body[0];
            body[0] = 1;
            // Frame appends an RTU CRC so the demo wire accepts the request. The two CRC bytes are
            // cut from its reply before the MBAP header is added.
            var raw = demo.Exchange(Protocol.Frame(body), default);
            raw[0] = unit;
            return Reply(header, raw.AsSpan(0, raw.Length - 2).ToArray());
        }

        public static byte[] Reply(byte[] header, byte[] pdu)
        {
            // Reusing the request header keeps the transaction ID the client matches on. Only the
            // length is rewritten, and it includes the unit byte.
            var reply = header.Concat(pdu).ToArray();
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(4), (ushort)pdu.Length);
            return reply;
        }

        public void Dispose() => listener.Stop();
    }

    static ModbusClient Connect(Responder responder) =>
        new(new TcpWire(new TcpSettings { Host = "127.0.0.1", Port = responder.Port, Timeout = 500 }));

    [Fact]
    public void ReadsWithUnit255AndReadsBackWrite()
    {
        using var responder = new Responder();
        using var client = Connect(responder);
        var traced = new List<string>();
        client.Trace += (direction, _) => traced.Add(direction);
        Assert.Equal(new ushort[] { 0, 1, 2 }, client.Read(255, 3, 0, 3, default));
        Assert.Equal(new ushort[] { 1, 0 }, client.Read(255, 2, 0, 2, default));
        client.Write(255, 6, 0, [4321]);
        Assert.Equal(new ushort[] { 4321 }, client.Read(255, 3, 0, 1, default));
        Assert.Equal(new[] { "TX", "RX" }, traced.Take(2));
    }

    [Fact]
    public void DeviceExceptionSurfacesAsModbusException()
    {
        // The reply carries the request's unit, the function code with the high bit set, and
        // exception code 2.
        using var responder = new Responder((header, body) => Responder.Reply(header, [body[0], (byte)(body[1] | 0x80), 2]));
        using var client = Connect(responder);
        var error = Assert.Throws<ModbusException>(() => client.Read(1, 3, 0, 1, default));
        Assert.Equal(2, error.Code);
        Assert.Equal("Modbus exception 02: illegal data address.", error.Message);
    }

    [Fact]
    public void WrongTransactionIdFails()
    {
        using var responder = new Responder((header, body) =>
        {
            // Flipping the low byte of the big-endian transaction ID leaves an otherwise valid
            // one-register reply, so the ID is the only fault.
            header[1] ^= 0xFF;
            return Responder.Reply(header, [body[0], body[1], 2, 0, 1]);
        });
        using var client = Connect(responder);
        Assert.Contains("transaction ID", Assert.Throws<IOException>(() => client.Read(1, 3, 0, 1, default)).Message);
    }

    [Fact]
    public async Task DisposeDuringReconnectClosesTheLateSocket()
    {
        // With backlog 0, one connection that is not accepted fills the queue, so the wire's
        // reconnect waits for a SYN retry until the test accepts it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(0);
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The reconnect must still be waiting in connect when the wire is disposed after the
            // 300 ms delay below.
            var wire = new TcpWire(new TcpSettings { Host = "127.0.0.1", Port = port, Timeout = 500, ConnectTimeout = 5000 });
            var request = Protocol.Read(1, 3, 0, 1, true);
            (await listener.AcceptTcpClientAsync()).Dispose();
            // The socket accepted and closed above is the wire's first connection, made before any
            // exchange. This exchange therefore fails, and the next one has to reconnect.
            Assert.ThrowsAny<IOException>(() => wire.Exchange(request, default));
            using var filler = new TcpClient();
            // The filler takes the only queue slot and is not accepted yet, so the wire's
            // reconnect cannot complete.
            await filler.ConnectAsync(IPAddress.Loopback, port);
            // LongRunning gives the blocking exchange its own thread, so the test can dispose the
            // wire while the exchange waits.
            var exchange = Task.Factory.StartNew(() => wire.Exchange(request, default), TaskCreationOptions.LongRunning);
            await Task.Delay(300);
            wire.Dispose();
            // Accepting the filler frees the queue so the wire's retried connection arrives.
            // Reading zero bytes from that connection shows that the disposed wire closed the
            // socket it completed too late.
            using var queued = await listener.AcceptTcpClientAsync();
            using var late = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
            await Assert.ThrowsAsync<ObjectDisposedException>(() => exchange);
            Assert.Equal(0, await late.GetStream().ReadAsync(new byte[1]));
        }
        finally { listener.Stop(); }
    }
}

public class ProtocolTests
{
    [Fact]
    public void CrcOfKnownFrame()
    {
        // The frame is unit 1, function 3, then address 0 and quantity 10 as big-endian words,
        // then the CRC with its low byte first.
        Assert.Equal(new byte[] { 1, 3, 0, 0, 0, 10, 0xC5, 0xCD }, Protocol.Read(1, 3, 0, 10));
    }

    [Fact]
    public void ValidateRejectsEachFault()
    {
        // Frame appends the CRC, giving a valid FC3 reply with byte count 2 and one register.
        var good = Protocol.Frame(1, 3, 2, 0, 7);
        Protocol.Validate(good, 1, 3);
        // Each case breaks one rule: a flipped data bit, a frame too short to hold a CRC, a reply
        // from another unit, or a different function code.
        var corrupt = good.ToArray(); corrupt[3] ^= 1;
        Assert.StartsWith("CRC", Assert.Throws<IOException>(() => Protocol.Validate(corrupt, 1, 3)).Message);
        Assert.StartsWith("CRC", Assert.Throws<IOException>(() => Protocol.Validate([1, 3, 0], 1, 3)).Message);
        Assert.Contains("another unit", Assert.Throws<IOException>(() => Protocol.Validate(good, 2, 3)).Message);
        Assert.Contains("function", Assert.Throws<IOException>(() => Protocol.Validate(good, 1, 4)).Message);
        // A well-formed exception frame raises ModbusException with its code. An exception frame
        // with one extra byte is refused as malformed.
        Assert.Equal(3, Assert.Throws<ModbusException>(() => Protocol.Validate(Protocol.Frame(1, 0x83, 3), 1, 3)).Code);
        Assert.Contains("exception response", Assert.Throws<IOException>(() => Protocol.Validate(Protocol.Frame(1, 0x83, 3, 0), 1, 3)).Message);
    }

    [Fact]
    public void RangeLimitsDependOnTransport()
    {
        // On serial the first argument 0 and 248 are refused, while with tcp 0 and 255 pass and
        // 256 is refused.
        Assert.Throws<ArgumentException>(() => Protocol.Range(0, 0, 1, 125));
        Assert.Throws<ArgumentException>(() => Protocol.Range(248, 0, 1, 125));
        Protocol.Range(0, 0, 1, 125, tcp: true);
        Protocol.Range(255, 0, 1, 125, tcp: true);
        Assert.Throws<ArgumentException>(() => Protocol.Range(256, 0, 1, 125, tcp: true));
        // Address 65535 with one item ends on the last address. 65530 plus 10 runs past it, and a
        // quantity of 126 exceeds the limit of 125.
        Protocol.Range(1, 65535, 1, 125);
        Assert.Throws<ArgumentException>(() => Protocol.Range(1, 65530, 10, 125));
        Assert.Throws<ArgumentException>(() => Protocol.Range(1, 0, 126, 125));
        // Read applies a limit per function: 126 registers are refused for FC3, while 2000 coils
        // are allowed for FC1.
        Assert.Throws<ArgumentException>(() => Protocol.Read(1, 3, 0, 126));
        Protocol.Read(1, 1, 0, 2000);
    }

    [Fact]
    public void CoilWritesUseModbusEncodings()
    {
        // A single coil is written as FF 00 for on and 00 00 for off.
        Assert.Equal(new byte[] { 1, 5, 0, 2, 0xFF, 0 }, Protocol.Write(1, 5, 2, [1])[..6]);
        Assert.Equal(new byte[] { 1, 5, 0, 2, 0, 0 }, Protocol.Write(1, 5, 2, [0])[..6]);
        var multiple = Protocol.Write(1, 15, 0, [1, 0, 1, 1, 0, 0, 0, 0, 0, 1]);
        // Ten coils pack into two bytes with the first coil in the lowest bit. Coils 0 to 7
        // (1,0,1,1,0,0,0,0) give 0b1101, and coils 8 and 9 (0,1) give 0b10.
        Assert.Equal(new byte[] { 1, 15, 0, 0, 0, 10, 2, 0b1101, 0b10 }, multiple[..9]);
        Assert.Throws<ArgumentException>(() => Protocol.Write(1, 15, 0, [2]));
    }

    [Fact]
    public void ReadAndWriteRepliesMustMatchRequest()
    {
        // The data byte 0b101 decodes low bit first to 1, 0, 1 for three coils.
        Assert.Equal(new ushort[] { 1, 0, 1 }, Protocol.DecodeRead(Protocol.Frame(1, 1, 1, 0b101), 1, 3));
        // An FC3 reply with byte count 2 cannot hold the 2 registers asked for, which need 4
        // bytes.
        Assert.Throws<IOException>(() => Protocol.DecodeRead(Protocol.Frame(1, 3, 2, 0, 7), 3, 2));
        var request = Protocol.Write(1, 6, 4, [9]);
        // A single-register write reply must echo the request; a reply carrying 8 instead of 9 is
        // refused.
        Protocol.ValidateWrite(request, request);
        Assert.Throws<IOException>(() => Protocol.ValidateWrite(request, Protocol.Write(1, 6, 4, [8])));
    }

    [Fact]
    public void NumberAcceptsHexPrefix()
    {
        // Surrounding spaces are trimmed and a 0x prefix is accepted in either case. Hex digits
        // without the prefix are not parsed.
        Assert.Equal(31, Protocol.Number(" 0x1F "));
        Assert.Equal(31, Protocol.Number("0X1f"));
        Assert.Equal(42, Protocol.Number("42"));
        Assert.Throws<FormatException>(() => Protocol.Number("1F"));
    }
}

public class ModbusClientTests
{
    /// <summary>
    /// failures is captured state that each exchange counts down. Exchanges time out until it
    /// reaches zero, and then the demo device answers.
    /// </summary>
    sealed class FlakyWire(int failures) : IWire
    {
        readonly DemoWire demo = new();
        public byte[] Exchange(byte[] request, CancellationToken token) =>
            failures-- > 0 ? throw new TimeoutException("silent") : demo.Exchange(request, token);
        public void Dispose() { }
    }

    [Fact]
    public void ReadRetriesTimeoutAndCountsEveryAttempt()
    {
        using var client = new ModbusClient(new FlakyWire(1), retries: 1);
        Assert.Equal(new ushort[] { 3 }, client.Read(1, 3, 3, 1, default));
        // One timeout and one success make two sends. Sent counts attempts, Received counts
        // replies, and Errors counts failed attempts.
        Assert.Equal((2, 1, 1), (client.Sent, client.Received, client.Errors));
    }

    [Fact]
    public void WithoutRetriesTimeoutFailsAndWritesAreSentOnce()
    {
        using var reader = new ModbusClient(new FlakyWire(1));
        Assert.Throws<TimeoutException>(() => reader.Read(1, 3, 0, 1, default));
        using var writer = new ModbusClient(new FlakyWire(1), retries: 3);
        // Even with three retries a write is sent only once, so a single timeout ends it.
        Assert.Throws<TimeoutException>(() => writer.Write(1, 6, 0, [1]));
        Assert.Equal((1, 0, 1), (writer.Sent, writer.Received, writer.Errors));
    }
}

public class ValueCodecTests
{
    [Fact]
    public void WidthsFollowFormat()
    {
        // Widths are in registers: 16-bit formats take 1, 32-bit formats 2, 64-bit formats 4, and
        // ASCII 1 for its two characters.
        Assert.Equal(new[] { 1, 1, 2, 2, 2, 4, 4, 4, 1 }, new[] { "UInt16", "Hex", "UInt32", "Int32", "Float32", "Float64", "UInt64", "Int64", "ASCII" }.Select(ValueCodec.Width));
    }

    [Fact]
    public void ByteOrdersRearrangeRegisters()
    {
        ushort[] regs = [0x0102, 0x0304];
        // BADC swaps the bytes inside each register, CDAB swaps the registers, and DCBA does both.
        Assert.Equal("16909060", ValueCodec.Decode(regs, 0, "UInt32", "ABCD", 1, 0));   // 0x01020304
        Assert.Equal("33620995", ValueCodec.Decode(regs, 0, "UInt32", "BADC", 1, 0));   // 0x02010403
        Assert.Equal("50594050", ValueCodec.Decode(regs, 0, "UInt32", "CDAB", 1, 0));   // 0x03040102
        Assert.Equal("67305985", ValueCodec.Decode(regs, 0, "UInt32", "DCBA", 1, 0));   // 0x04030201
        Assert.Equal("1.5", ValueCodec.Decode([0x3FC0, 0], 0, "Float32", "ABCD", 1, 0));
    }

    [Fact]
    public void IncompleteScaledAndExactValues()
    {
        // Offset 2 leaves one register, which is too few for the two a Float32 needs.
        Assert.Equal("— (incomplete value)", ValueCodec.Decode([1, 2, 3], 2, "Float32", "ABCD", 1, 0));
        // Scale and offset apply after decoding: 1234 × 0.1 − 20 = 103.4. Hex ignores both and
        // prints four hex digits.
        Assert.Equal("103.4", ValueCodec.Decode([1234], 0, "UInt16", "ABCD", 0.1, -20));
        Assert.Equal("-2", ValueCodec.Decode([0xFFFE], 0, "Int16", "ABCD", 1, 0));
        Assert.Equal("0x00FF", ValueCodec.Decode([255], 0, "Hex", "ABCD", 10, 5));
        Assert.Equal("AB", ValueCodec.Decode([0x4142], 0, "ASCII", "ABCD", 1, 0));
        ushort[] ones = [0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF];
        // Four 0xFFFF registers are the largest UInt64 and −1 as Int64, and the integers are
        // printed exactly.
        Assert.Equal("18446744073709551615", ValueCodec.Decode(ones, 0, "UInt64", "ABCD", 1, 0));
        Assert.Equal("-1", ValueCodec.Decode(ones, 0, "Int64", "ABCD", 1, 0));
        Assert.Equal("9223372036854775807", ValueCodec.Decode([0x7FFF, 0xFFFF, 0xFFFF, 0xFFFF], 0, "Int64", "ABCD", 1, 0));
    }
}

public class CsvSafetyTests
{
    /// <summary>
    /// Every cell is quoted, embedded quotes are doubled, and null becomes empty. A leading =, @, -
    /// or tab, even after a space, gets an apostrophe, except for a plain number such as -12.5.
    /// </summary>
    [Theory]
    [InlineData("=SUM(A1)", "\"'=SUM(A1)\"")]
    [InlineData(" @cmd", "\"' @cmd\"")]
    [InlineData("-1+2", "\"'-1+2\"")]
    [InlineData("-12.5", "\"-12.5\"")]
    [InlineData("\tx", "\"'\tx\"")]
    [InlineData("a\"b,c", "\"a\"\"b,c\"")]
    [InlineData(null, "\"\"")]
    public void NeutralisesFormulasAndQuotes(string? value, string expected) => Assert.Equal(expected, CsvSafety.Cell(value));
}

public class PortTests
{
    /// <summary>
    /// A vendor ID decides first, so a known vendor wins over a Bluetooth name. Without a vendor ID
    /// the enumerator picks the family. A name matters only for an unknown USB vendor.
    /// </summary>
    [Theory]
    [InlineData(@"USB\VID_0403&PID_6001", "", BridgeFamily.Ftdi)]
    [InlineData(@"FTDIBUS\COMPORT", "", BridgeFamily.Ftdi)]
    [InlineData(@"USB\VID_1A86&PID_7523", "", BridgeFamily.Wch)]
    [InlineData(@"USB\VID_10C4&PID_EA60", "", BridgeFamily.SiliconLabs)]
    [InlineData(@"USB\VID_067B&PID_2303", "", BridgeFamily.Prolific)]
    [InlineData(@"BTHENUM\{0001}", "", BridgeFamily.Bluetooth)]
    [InlineData(@"USB\VID_0403&PID_6001", "Bluetooth link", BridgeFamily.Ftdi)]
    [InlineData(@"USB\VID_2341&PID_0043", "USB Serial Device (COM7)", BridgeFamily.UsbCdc)]
    [InlineData(@"USB\VID_2341&PID_0043", "", BridgeFamily.OtherUsb)]
    [InlineData(@"ACPI\PNP0501", "", BridgeFamily.StandardSerial)]
    [InlineData("", "Serial port", BridgeFamily.Unknown)]
    public void ClassifyChecksVendorBeforeNames(string id, string name, BridgeFamily family) => Assert.Equal(family, PortInfo.Classify(id, name));

    [Fact]
    public void OrderPutsUsbFirstBluetoothLastThenComNumber()
    {
        // Expected order is USB first, standard serial next and Bluetooth last, with COM numbers
        // compared as numbers so COM2 precedes COM10. The second com3 matches case-insensitively
        // and is dropped.
        var ports = PortInfo.Order([
            new("COM10", "Serial", @"ACPI\PNP0501"), new("COM3", "BT", @"BTHENUM\X"), new("com3", "dup", ""),
            new("COM2", "Serial", @"ACPI\PNP0501"), new("COM12", "FTDI", @"FTDIBUS\X"), new("COM4", "CH340", @"USB\VID_1A86")]);
        Assert.Equal(new[] { "COM4", "COM12", "COM2", "COM10", "COM3" }, ports.Select(p => p.Port));
    }

    /// <summary>
    /// An onboard port is not a bridge even in the Ports class. An unknown USB device counts when
    /// its class is Ports, its service or name points to a serial bridge, or its vendor and product
    /// pair is known; the same vendor with another product does not.
    /// </summary>
    [Theory]
    [InlineData(@"FTDIBUS\VID_0403", "", "", "", true)]
    [InlineData(@"ACPI\PNP0501", "RS485", "Ports", "Serial", false)]
    [InlineData(@"USB\VID_9999&PID_0001", "Device", "Ports", "", true)]
    [InlineData(@"USB\VID_9999&PID_0001", "Device", "Unknown", "silabser", true)]
    [InlineData(@"USB\VID_1A86&PID_7523", "Device", "Unknown", "", true)]
    [InlineData(@"USB\VID_1A86&PID_1234", "Device", "Unknown", "", false)]
    [InlineData(@"USB\VID_9999&PID_0001", "RS-485 converter", "Unknown", "", true)]
    [InlineData(@"USB\VID_046D&PID_C52B", "Mouse", "HIDClass", "HidUsb", false)]
    public void SerialBridgeRecognition(string id, string name, string deviceClass, string service, bool bridge) =>
        Assert.Equal(bridge, BridgeDevices.IsSerialBridge(id, name, deviceClass, service));
}

public class SettingsTests
{
    [Fact]
    public void SerialSettingsRejectWhatSerialPortCannotUse()
    {
        new SerialSettings().Validate();
        Assert.Throws<ArgumentException>(() => new SerialSettings { DataBits = 7 }.Validate());
        Assert.Throws<ArgumentException>(() => new SerialSettings { Baud = 299 }.Validate());
        Assert.Throws<ArgumentException>(() => new SerialSettings { Retries = 6 }.Validate());
        Assert.Throws<ArgumentException>(() => new SerialSettings { StopBits = "None" }.Validate());
        Assert.Throws<ArgumentException>(() => new SerialSettings { Parity = "7" }.Validate());
        Assert.Throws<ArgumentException>(() => new SerialSettings { Handshake = "Both" }.Validate());
    }

    [Fact]
    public void TcpSettingsRejectUrlsAndRanges()
    {
        // Host names and an IPv6 literal pass. A URL, a host with a port, an empty host, port 0
        // and a timeout of 49 are refused.
        new TcpSettings { Host = "plc.local" }.Validate();
        new TcpSettings { Host = "::1" }.Validate();
        Assert.Throws<ArgumentException>(() => new TcpSettings { Host = "http://plc" }.Validate());
        Assert.Throws<ArgumentException>(() => new TcpSettings { Host = "plc:502" }.Validate());
        Assert.Throws<ArgumentException>(() => new TcpSettings { Host = "" }.Validate());
        Assert.Throws<ArgumentException>(() => new TcpSettings { Host = "plc", Port = 0 }.Validate());
        Assert.Throws<ArgumentException>(() => new TcpSettings { Host = "plc", Timeout = 49 }.Validate());
    }
}
