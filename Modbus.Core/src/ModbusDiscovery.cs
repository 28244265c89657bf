namespace Modbus.Core;

/// <summary>
/// USB-serial bridge chip families and other port kinds.
/// </summary>
public enum BridgeFamily { Unknown, Ftdi, Wch, SiliconLabs, Prolific, UsbCdc, OtherUsb, Bluetooth, StandardSerial }

public static class ModbusDiscovery
{
    /// <summary>
    /// Probes every port, baud and framing of the plan in turn, one wire per settings, and returns
    /// the first unit that answers, or null when nothing answered. Cancellation throws
    /// OperationCanceledException.
    /// </summary>
    public static DiscoveryResult? FindFirst(DiscoveryPlan plan, Func<SerialSettings, IWire> wireFactory, CancellationToken token,
        Action<DiscoveryProgress> progress, Action<string, byte[]> trace, Action<string> log)
    {
        // The preferred unit goes first when it lies inside the range; OrderBy is stable, so the
        // rest keep their ascending order.
        var units = Enumerable.Range(plan.FirstUnit, plan.LastUnit - plan.FirstUnit + 1)
            .OrderBy(unit => unit == plan.PreferredUnit ? 0 : 1).ToArray();
        int total = plan.Ports.Count * plan.Bauds.Count * plan.Frames.Count * units.Length, completed = 0;
        foreach (var port in plan.Ports)
        foreach (var baud in plan.Bauds)
        foreach (var (parity, stop) in plan.Frames)
        {
            token.ThrowIfCancellationRequested();
            var settings = plan.Baseline with { Port = port.Port, Baud = baud, Parity = parity, StopBits = stop };
            ModbusClient client;
            try { client = new ModbusClient(wireFactory(settings), 0); }
            catch (Exception error) when (error is UnauthorizedAccessException or IOException or ArgumentException)
            {
                // A port that is in use or gone is skipped; its units count as done.
                log($"{port.Port}: {error.Message}");
                completed += units.Length;
                continue;
            }
            using (client)
            {
                client.Trace += trace;
                foreach (var unit in units)
                {
                    DiscoveryResult? found = null;
                    // A Modbus exception reply also proves a device with these settings; a silent
                    // or garbled line moves on to the next unit.
                    try { client.Read(unit, plan.Function, plan.Address, 1, token); found = new DiscoveryResult(settings, unit, null); }
                    catch (ModbusException error) { found = new DiscoveryResult(settings, unit, error.Message); }
                    catch (Exception error) when (error is TimeoutException or IOException) { }
                    progress(new DiscoveryProgress(++completed, total, settings, unit));
                    if (found is not null) return found;
                }
            }
        }
        return null;
    }
}
