/*
 * Turns raw 16-bit Modbus registers into display strings. Width picks how many consecutive
 * registers a data type spans. Decode packs those registers as big-endian bytes and lets Order
 * rearrange them from the device's byte and word order. It then reads the bytes as the chosen type
 * and applies scale and offset.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
namespace Modbus.Core;

/// <summary>Interpretation (data type, word order, scaling) of raw Modbus registers.</summary>
public static class ValueCodec
{
    /// <summary>Data type shortcuts covering the most common PLC conventions.</summary>
    public static readonly string[] Formats = { "UInt16", "Int16", "Hex", "Binary", "UInt32", "Int32", "Float32", "Float64", "UInt64", "Int64", "ASCII" };

    /// <summary>
    /// Float64 spans 4 registers (8 bytes). Hex, Binary, ASCII, the 16-bit types and any unknown
    /// name span 1.
    /// </summary>
    public static int Width(string format) => format switch
    {
        "UInt32" or "Int32" or "Float32" => 2,
        "Float64" or "UInt64" or "Int64" => 4,
        _ => 1
    };

    /// <summary>Convert the device's byte/word order (ABCD / BADC / CDAB / DCBA) to big-endian bytes.</summary>
    public static byte[] Order(byte[] bytes, string order)
    {
        // Works on a copy so the caller's array is left unchanged.
        byte[] b = bytes.ToArray();
        // Swaps the bytes inside each register. For example, 12 34 56 78 becomes 34 12 78 56 for
        // BADC.
        if (order is "BADC" or "DCBA") for (int i = 0; i + 1 < b.Length; i += 2) (b[i], b[i + 1]) = (b[i + 1], b[i]);
        // Reverses register order. For example, 12 34 56 78 becomes 56 78 12 34 for CDAB, and DCBA
        // applies both steps to give 78 56 34 12. Order names not listed here leave the bytes
        // unchanged.
        if (order is "CDAB" or "DCBA") b = b.Chunk(2).Reverse().SelectMany(x => x).ToArray();
        return b;
    }

    /// <summary>Decode registers into a display string (for the GUI grid).</summary>
    public static string Decode(ushort[] regs, int index, string format, string order, double scale, double offset)
    {
        int width = Width(format);
        // A value that runs past the end of the register block is shown as a marker instead of
        // throwing.
        if (index + width > regs.Length) return "— (incomplete value)";
        var raw = new byte[width * 2];
        for (int i = 0; i < width; i++) BinaryPrimitives.WriteUInt16BigEndian(raw.AsSpan(i * 2), regs[index + i]);
        raw = Order(raw, order);

        if (format == "Hex") return "0x" + BinaryPrimitives.ReadUInt16BigEndian(raw).ToString("X4");
        if (format == "Binary") return Convert.ToString(BinaryPrimitives.ReadUInt16BigEndian(raw), 2).PadLeft(16, '0');
        // Shows two characters per register. Bytes outside printable ASCII appear as '·'.
        if (format == "ASCII") return new string(raw.Select(b => b is >= 32 and <= 126 ? (char)b : '·').ToArray());

        // Unscaled 64-bit integers are returned exactly; passing them through a double
        // would lose precision.
        if (scale == 1 && offset == 0 && format == "UInt64") return BinaryPrimitives.ReadUInt64BigEndian(raw).ToString(CultureInfo.InvariantCulture);
        if (scale == 1 && offset == 0 && format == "Int64") return BinaryPrimitives.ReadInt64BigEndian(raw).ToString(CultureInfo.InvariantCulture);
        // Any unrecognized format falls through to UInt16.
        double value = format switch
        {
            "Int16" => BinaryPrimitives.ReadInt16BigEndian(raw),
            "UInt32" => BinaryPrimitives.ReadUInt32BigEndian(raw),
            "Int32" => BinaryPrimitives.ReadInt32BigEndian(raw),
            "Float32" => BinaryPrimitives.ReadSingleBigEndian(raw),
            "Float64" => BinaryPrimitives.ReadDoubleBigEndian(raw),
            "UInt64" => BinaryPrimitives.ReadUInt64BigEndian(raw),
            "Int64" => BinaryPrimitives.ReadInt64BigEndian(raw),
            _ => BinaryPrimitives.ReadUInt16BigEndian(raw)
        };
        // For example, an Int16 raw value of 0xFF9C (-100) with scale 0.1 and offset 0 becomes
        // -10.
        value = value * scale + offset;
        // Uses ten significant digits, with an invariant '.' decimal separator whatever the UI
        // culture.
        return value.ToString("G10", CultureInfo.InvariantCulture);
    }
}
