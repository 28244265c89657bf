using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
namespace Modbus.Core;

/// <summary>CRC and request encoding/decoding for the core Modbus functions.</summary>
public static class Protocol
{
    /// <summary>Modbus RTU CRC-16 (x^16 + x^15 + x^2 + 1).</summary>
    public static ushort Crc(ReadOnlySpan<byte> data)
    {
        // Starts from all ones and shifts right with the reflected polynomial 0xA001, so the
        // result is already in the order sent on the wire.
        ushort crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
        }
        return crc;
    }

    public static byte[] Frame(params byte[] body)
    {
        var frame = new byte[body.Length + 2];
        body.CopyTo(frame, 0);
        // CRC is transmitted low byte first.
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(body.Length), Crc(body));
        return frame;
    }

    public static void Validate(byte[] frame, byte unit, byte function)
    {
        // Five bytes is the shortest valid response (unit, function, one data byte, two CRC
        // bytes); the length check also keeps the slices below from going negative.
        if (frame.Length < 5 || Crc(frame.AsSpan(0, frame.Length - 2)) != BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(frame.Length - 2)))
            throw new IOException("CRC check failed; check wiring and serial settings.");
        if (frame[0] != unit) throw new IOException("Response came from another unit ID.");

        // Exception responses set bit 0x80 on the function code and carry a 5-byte
        // frame: [unit][function|0x80][exception][crc crc] (Modbus Application Protocol spec).
        if (frame[1] == (function | 0x80))
        {
            // An exception response is always exactly five bytes, so a longer frame carrying the
            // 0x80 flag is treated as corrupt and not as a device error.
            if (frame.Length != 5) throw new IOException("Invalid exception response.");
            throw new ModbusException(frame[2]);
        }
        if (frame[1] != function) throw new IOException("Response function does not match the request.");
    }

    // TCP accepts any unit identifier; RTU excludes broadcast address 0, which gets no response.
    public static void Range(int unit, int address, int count, int max, bool tcp = false)
    {
        if (tcp ? unit is < 0 or > 255 : unit is < 1 or > 247)
            throw new ArgumentException(tcp ? "TCP unit ID must be 0–255; use the device manufacturer's documented value." : "RTU unit ID must be 1–247. Broadcast writes are disabled.");
        // The sum check keeps the last address inside 0–65535; for example address 65530 with
        // count 10 is rejected.
        if (address is < 0 or > 65535 || count < 1 || count > max || address + count > 65536)
            throw new ArgumentException($"Check address (0–65535) and quantity (1–{max}); the range must not exceed 65535.");
    }

    /// <summary>Build a read request (functions 01–04). Addressing is identical for RTU and TCP.</summary>
    public static byte[] Read(int unit, int fc, int address, int count, bool tcp = false)
    {
        if (fc is < 1 or > 4) throw new ArgumentException("Read function must be 01–04.");
        // Coils and discrete inputs pack 8 per byte, so up to 2000 fit in one response; registers
        // take 2 bytes each, capping them at 125.
        Range(unit, address, count, fc <= 2 ? 2000 : 125, tcp);
        return Frame((byte)unit, (byte)fc, (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count);
    }

    /// <summary>Build a write request (functions 05, 06, 15 and 16). Addressing is identical for RTU and TCP.</summary>
    public static byte[] Write(int unit, int fc, int address, ushort[] values, bool tcp = false)
    {
        if (fc is not (5 or 6 or 15 or 16)) throw new ArgumentException("Write function must be 05, 06, 15 or 16.");
        Range(unit, address, values.Length, fc is 5 or 6 ? 1 : fc == 15 ? 1968 : 123, tcp);
        // Coils and discrete inputs are bits, so only 0 and 1 are accepted; 5 and 15 are the coil
        // write functions.
        if ((fc is 5 or 15) && values.Any(v => v > 1)) throw new ArgumentException("Coil values must be 0 or 1.");
        if (fc is 5 or 6)
        {
            // A single coil is written as 0xFF00 for on and 0x0000 for off, not as 1 and 0.
            ushort value = fc == 5 ? (ushort)(values[0] == 1 ? 0xFF00 : 0) : values[0];
            return Frame((byte)unit, (byte)fc, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value);
        }
        // Coils are packed 8 per byte and rounded up, so 10 coils take 2 bytes; registers take 2
        // bytes each.
        int bytes = fc == 15 ? (values.Length + 7) / 8 : values.Length * 2;
        var request = new byte[7 + bytes];
        request[0] = (byte)unit;
        request[1] = (byte)fc;
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(2), (ushort)address);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(4), (ushort)values.Length);
        request[6] = (byte)bytes;
        for (int i = 0; i < values.Length; i++)
        {
            // The first coil goes into the least significant bit of the first data byte.
            if (fc == 15) request[7 + i / 8] |= (byte)(values[i] << i % 8);
            else BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(7 + 2 * i), values[i]);
        }
        return Frame(request);
    }

    /// <summary>Parse a read response into raw register values (bit-packed for 01/02).</summary>
    public static ushort[] DecodeRead(byte[] response, int fc, int count)
    {
        int bytes = fc <= 2 ? (count + 7) / 8 : count * 2;
        // A read response is unit, function, byte count, the data and two CRC bytes, which gives
        // the +5.
        if (response.Length != bytes + 5 || response[2] != bytes) throw new IOException("Response byte count does not match the requested quantity.");
        // For 01/02, bit i % 8 of byte i / 8 gives the coil state; registers are big-endian words.
        return Enumerable.Range(0, count).Select(i => fc <= 2
            ? (ushort)(response[3 + i / 8] >> i % 8 & 1)
            : BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(3 + i * 2))).ToArray();
    }

    /// <summary>Confirm that a 05/06/15/16 acknowledgement mirrors the request.</summary>
    public static void ValidateWrite(byte[] request, byte[] response)
    {
        // A write acknowledgement has eight bytes whose first six (unit, function, address,
        // quantity or value) repeat the request.
        if (response.Length != 8 || !response.AsSpan(0, 6).SequenceEqual(request.AsSpan(0, 6)))
            throw new IOException("Write acknowledgement does not match the request. Read back the value before retrying.");
    }

    /// <summary>Parse a number that may be decimal or 0x-prefixed hexadecimal.</summary>
    public static int Number(string text)
    {
        text = text.Trim();
        // Only a lowercase or uppercase 0x prefix selects base 16; anything else must be an
        // invariant-culture decimal.
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToInt32(text[2..], 16)
            : int.Parse(text, CultureInfo.InvariantCulture);
    }
}
