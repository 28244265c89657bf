/*
 * Describes one serial port and derives its bridge family from the hardware id and friendly name,
 * which drives its USB flag, label and sort position. Classify tests vendor IDs before Bluetooth,
 * CDC and generic USB markers, and the first match wins. Order keeps the first entry per
 * case-insensitive port name, puts USB families first and Bluetooth after other non-USB ports,
 * then sorts by the number after the first three characters, so COM3 precedes COM12 and an
 * unparsable suffix goes last within its group.
 */
namespace Modbus.Core;

public record PortInfo(string Port, string Name, string HardwareId)
{
    /// <summary>
    /// Recomputed on every access, so IsUsb and Display each reclassify the strings.
    /// </summary>
    public BridgeFamily Family => Classify(HardwareId, Name);
    public bool IsFtdi => Family == BridgeFamily.Ftdi;
    /// <summary>
    /// Bluetooth, StandardSerial and Unknown count as non-USB.
    /// </summary>
    public bool IsUsb => Family is BridgeFamily.Ftdi or BridgeFamily.Wch or BridgeFamily.SiliconLabs
        or BridgeFamily.Prolific or BridgeFamily.UsbCdc or BridgeFamily.OtherUsb;

    public string Display => Port + " · " + FamilyLabel(Family);
    public override string ToString() => Display;

    public static string FamilyLabel(BridgeFamily family) => family switch
    {
        BridgeFamily.Ftdi => "FTDI USB",
        BridgeFamily.Wch => "WCH USB",
        BridgeFamily.SiliconLabs => "CP210x USB",
        BridgeFamily.Prolific => "Prolific USB",
        BridgeFamily.UsbCdc => "USB CDC",
        BridgeFamily.OtherUsb => "USB serial",
        BridgeFamily.Bluetooth => "Bluetooth",
        _ => "serial"
    };

    /// <summary>
    /// Classify a port/hardware-id pair into a bridge family.
    /// </summary>
    public static BridgeFamily Classify(string hardwareId, string name = "")
    {
        var id = hardwareId.ToUpperInvariant();
        var text = name.ToUpperInvariant();
        // Vendor IDs are checked first, so a WCH id whose name says Bluetooth or USB Serial Device
        // still classifies as Wch.
        if (id.Contains("VID_0403") || id.StartsWith("FTDIBUS")) return BridgeFamily.Ftdi;       // 0403:6001/6010/6011/6014/6015
        if (id.Contains("VID_1A86") || id.Contains("VID_4348")) return BridgeFamily.Wch;         // CH340/CH341/CH343/CH910x
        if (id.Contains("VID_10C4")) return BridgeFamily.SiliconLabs;                            // CP210x
        if (id.Contains("VID_067B")) return BridgeFamily.Prolific;                               // PL2303
        if (id.StartsWith("BTH") || text.Contains("BLUETOOTH")) return BridgeFamily.Bluetooth;
        if (text.Contains("USB SERIAL DEVICE") || text.Contains("USB CDC")) return BridgeFamily.UsbCdc;
        if (id.StartsWith("USB") || text.Contains("USB")) return BridgeFamily.OtherUsb;
        if (id.StartsWith("ACPI") || id.StartsWith("PCI")) return BridgeFamily.StandardSerial;
        return BridgeFamily.Unknown;
    }

    /// <summary>De-duplicate and sort: USB bridges first, then ascending COM number.</summary>
    public static System.Collections.Generic.List<PortInfo> Order(System.Collections.Generic.IEnumerable<PortInfo> ports) =>
        ports.DistinctBy(p => p.Port, System.StringComparer.OrdinalIgnoreCase)
             .OrderByDescending(p => p.IsUsb)          // USB bridges first
             .ThenBy(p => p.Family == BridgeFamily.Bluetooth ? 1 : 0)
             .ThenBy(p => int.TryParse(p.Port.AsSpan(System.Math.Min(3, p.Port.Length)), out var n) ? n : int.MaxValue)
             .ToList();
}
