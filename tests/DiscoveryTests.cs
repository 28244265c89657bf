/*
 * Drives ModbusDiscovery.FindFirst with fake wires and checks what it reports: the unit and serial
 * settings found, the progress and trace callbacks, the logging of busy ports, an exception reply
 * counted as a find, and a cancelled token that stops the search.
 */
using Modbus.Core;
using Xunit;

namespace Modrelix.Tests;

public class DiscoveryTests
{
    /// <summary>
    /// Each port gets one baud rate and one parity and stop-bit pair, so it has a single serial
    /// setting to try.
    /// </summary>
    static DiscoveryPlan Plan(params string[] ports) => new(
        ports.Select(port => new PortInfo(port, "USB serial", @"USB\VID_0403")).ToList(), [9600], [("None", "Two")],
        1, 3, 2, 3, 0, new SerialSettings());

    /// <summary>
    /// Answers every request with an exception reply: the request's function code with the high bit
    /// set, and exception code 2.
    /// </summary>
    sealed class ExceptionWire : IWire
    {
        public byte[] Exchange(byte[] request, CancellationToken token) => Protocol.Frame(request[0], (byte)(request[1] | 0x80), 2);
        public void Dispose() { }
    }

    [Fact]
    public void FindsFirstUnitAfterPreferredOneWithTraceAndProgress()
    {
        var progress = new List<DiscoveryProgress>();
        var traced = new List<string>();
        var opened = new List<SerialSettings>();
        var found = ModbusDiscovery.FindFirst(Plan("COM1", "COM2"), settings => { opened.Add(settings); return new DemoWire(); }, default,
            progress.Add, (direction, _) => traced.Add(direction), _ => { });

        Assert.NotNull(found);
        Assert.Equal((1, "COM1", 9600, "None", "Two", null), (found.Unit, found.Settings.Port, found.Settings.Baud, found.Settings.Parity, found.Settings.StopBits, found.Exception));
        // Only COM1 is opened because the search stops at the first unit that answers, when
        // Completed is only 2 of a Total of 6.
        Assert.Single(opened);
        // Unit 2 is probed first and stays silent on the demo wire, so its request is traced as TX
        // with no RX. Unit 1 then answers.
        Assert.Equal(new[] { 2, 1 }, progress.Select(p => p.Unit));
        Assert.Equal(new[] { (1, 6), (2, 6) }, progress.Select(p => (p.Completed, p.Total)));
        Assert.Equal(new[] { "TX", "TX", "RX" }, traced);
    }

    [Fact]
    public void BusyPortsAreLoggedAndGiveNull()
    {
        var log = new List<string>();
        var found = ModbusDiscovery.FindFirst(Plan("COM1", "COM2"), _ => throw new UnauthorizedAccessException("in use"), default,
            _ => { }, (_, _) => { }, log.Add);
        Assert.Null(found);
        // A port that cannot be opened is logged as its name and the message, and the search moves
        // on to the next port instead of throwing.
        Assert.Equal(new[] { "COM1: in use", "COM2: in use" }, log);
    }

    [Fact]
    public void DeviceExceptionReplyIsAFind()
    {
        var found = ModbusDiscovery.FindFirst(Plan("COM1"), _ => new ExceptionWire(), default, _ => { }, (_, _) => { }, _ => { });
        // The exception reply comes from the first unit probed, so discovery returns unit 2 with
        // the decoded message rather than moving on.
        Assert.Equal((2, "Modbus exception 02: illegal data address."), (found?.Unit, found?.Exception));
    }

    [Fact]
    public void CancelledTokenThrows()
    {
        using var cancel = new CancellationTokenSource();
        cancel.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() =>
            ModbusDiscovery.FindFirst(Plan("COM1"), _ => new DemoWire(), cancel.Token, _ => { }, (_, _) => { }, _ => { }));
    }
}
