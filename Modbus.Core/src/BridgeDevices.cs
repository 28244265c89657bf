/*
 * Recognizes USB-to-serial bridges from Windows hardware-id, name, device-class and driver-service
 * strings, and maps chip families to display names and USB vendor IDs. IsSerialBridge runs a fixed
 * cascade of checks and uses PortInfo.Classify to choose which product IDs to match.
 */
using System.Linq;

namespace Modbus.Core;

/// <summary>
/// Decides whether a Windows hardware-id/service pair is a USB-serial bridge used by RS485
/// adapters.
/// </summary>
public static class BridgeDevices
{
    public static bool IsSerialBridge(string hardwareId, string name, string deviceClass, string service)
    {
        var upper = hardwareId.ToUpperInvariant();
        var text = name.ToUpperInvariant();
        var driver = service.ToUpperInvariant();
        // An FTDIBUS enumerator id is accepted at once; any other id not starting with USB, such
        // as a Bluetooth or ACPI one, is rejected before class, driver or name are looked at.
        if (upper.StartsWith("FTDIBUS")) return true;
        if (!upper.StartsWith("USB")) return false;

        // Known bridge services/classes are authoritative.
        if (deviceClass.Equals("Ports", System.StringComparison.OrdinalIgnoreCase) ||
            driver is "USBSER" or "SER2PL" or "FTDIBUS" or "FTSER2K" or "SILABSER" or "CH341SER" or "CH343SER" or "CH341SER_A64")
        {
            return true;
        }

        // The product-ID list depends on the family found from vendor ID or name, so a listed PID
        // under an unclassified vendor is not matched, and USB CDC or other USB families get an
        // empty list.
        var ids = PortInfo.Classify(upper, text) switch
        {
            BridgeFamily.Ftdi        => new[] { "6001", "6010", "6011", "6014", "6015" },
            BridgeFamily.Wch         => new[] { "7523", "7522", "5523", "E523", "55D2", "55D3", "55D4", "55D5" },
            BridgeFamily.SiliconLabs => new[] { "EA60", "EA61", "EA70", "EA71" },
            BridgeFamily.Prolific    => new[] { "2303", "23A3", "23B3", "23C3", "23D3", "23E3", "23F3" },
            _ => System.Array.Empty<string>(),
        };
        // Example: USB\VID_1A86&PID_7523 with an unlisted driver classifies as Wch and matches
        // PID_7523; failing that, a name containing RS485 or USB-SERIAL still qualifies.
        return ids.Any(pid => upper.Contains("PID_" + pid)) ||
               text.Contains("USB-SERIAL") || text.Contains("USB SERIAL") ||
               text.Contains("USB TO UART") || text.Contains("RS485") || text.Contains("RS-485");
    }

    /// <summary>User-facing vendor name for a bridge chip family.</summary>
    public static string VendorName(BridgeFamily family)
    {
        return family switch
        {
            BridgeFamily.Ftdi => "FTDI",
            BridgeFamily.Wch => "WCH CH34x / CH910x",
            BridgeFamily.SiliconLabs => "Silicon Labs CP210x",
            BridgeFamily.Prolific => "Prolific PL2303",
            _ => "USB serial"
        };
    }

    /// <summary>USB vendor IDs belonging to one bridge-chip family.</summary>
    public static string[] VendorIds(BridgeFamily family)
    {
        return family switch
        {
            BridgeFamily.Ftdi => new[] { "0403" },
            BridgeFamily.Wch => new[] { "1A86", "4348" },
            BridgeFamily.SiliconLabs => new[] { "10C4" },
            BridgeFamily.Prolific => new[] { "067B" },
            _ => System.Array.Empty<string>()
        };
    }
}
