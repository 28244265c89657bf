namespace Modbus.Core;

/// <summary>
/// USB-serial bridge chip families and other port kinds.
/// </summary>
public enum BridgeFamily { Unknown, Ftdi, Wch, SiliconLabs, Prolific, UsbCdc, OtherUsb, Bluetooth, StandardSerial }

public static class ModbusDiscovery
{
}
