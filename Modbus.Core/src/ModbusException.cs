namespace Modbus.Core;

/// <summary>A Modbus exception response (function code with bit 0x80 set).</summary>
public class ModbusException : Exception
{
    /// <summary>The raw exception code (0x01–0x0B).</summary>
    public byte Code { get; }

    /// <summary>Builds the message from the code, for example "Modbus exception 02: illegal data address."</summary>
    public ModbusException(byte code) : base($"Modbus exception {code:X2}: {Description(code)}.") => Code = code;

    /// <summary>
    /// Codes 0x07 and 0x09 and anything outside the table fall back to the generic text.
    /// </summary>
    private static string Description(byte c) => c switch
    {
        0x01 => "illegal function",
        0x02 => "illegal data address",
        0x03 => "illegal data value",
        0x04 => "server device failure",
        0x05 => "acknowledge",
        0x06 => "server device busy",
        0x08 => "memory parity error",
        0x0A => "gateway path unavailable",
        0x0B => "gateway target failed to respond",
        _ => "device exception"
    };
}
