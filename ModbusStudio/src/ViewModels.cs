/*
 * Plain records and a helper for the UI: a labelled choice, a register table row, a saved
 * connection and poll profile, and hex formatting.
 */
using Modbus.Core;

namespace ModbusStudio;

public record StopChoice(string Label, string Value)
{
    /// <summary>
    /// List controls show Label while Value carries the setting.
    /// </summary>
    public override string ToString() => Label;
}
public record RegisterRow(int Address, string Reference, string Value, string Hex, string Type, int RawAddress);
/// <summary>
/// Defaults to RTU, unit 1, function 3, 16 items from address 0, UInt16 in ABCD order, scale 1,
/// offset 0 and a 1000 ms poll.
/// </summary>
public record Profile
{
    public int Version { get; init; } = 1;
    public string Transport { get; init; } = "RTU";
    public TcpSettings Tcp { get; init; } = new();
    public SerialSettings Serial { get; init; } = new();
    public int Unit { get; init; } = 1;
    public int Function { get; init; } = 3;
    public int Address { get; init; }
    public int Quantity { get; init; } = 16;
    public int AddressBase { get; init; }
    public string Format { get; init; } = "UInt16";
    public string Order { get; init; } = "ABCD";
    public double Scale { get; init; } = 1;
    public double Offset { get; init; }
    public int PollMs { get; init; } = 1000;
}
static class HexExtensions
{
    /// <summary>
    /// "0A1B2" gives "0A 1B": an odd trailing character is dropped and "" stays "".
    /// </summary>
    public static string SplitIntoPairs(this string value)
        => string.Join(" ", Enumerable.Range(0, value.Length / 2).Select(i => value.Substring(i * 2, 2)));
}
