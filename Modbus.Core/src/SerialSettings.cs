/*
 * Holds serial line options with Modbus RTU defaults and keeps parity, stop bits and handshake as
 * enum names. Validate checks the ranges and that those names parse; SerialWire calls it before it
 * opens a port.
 */
using System.IO.Ports;

namespace Modbus.Core;

public record SerialSettings
{
    public string Port { get; init; } = "";
    public int Baud { get; init; } = 9600;
    public string Parity { get; init; } = nameof(System.IO.Ports.Parity.Even);
    public int DataBits { get; init; } = 8;
    public string StopBits { get; init; } = nameof(System.IO.Ports.StopBits.One);
    public int Timeout { get; init; } = 500;
    public int Retries { get; init; } = 1;
    public int GapMs { get; init; } = 5;
    public bool Rts { get; init; }
    public bool Dtr { get; init; }
    public bool LocalEcho { get; init; }
    public string Handshake { get; init; } = nameof(System.IO.Ports.Handshake.None);

    public void Validate()
    {
        // Data bits are fixed at 8; every other limit is inclusive at both ends.
        if (Baud is < 300 or > 6_000_000 || DataBits != 8 ||
            Timeout is < 50 or > 30_000 || Retries is < 0 or > 5 || GapMs is < 0 or > 1000)
            throw new ArgumentException("Modbus RTU requires 8 data bits; baud 300–6000000, timeout 50–30000 ms, retries 0–5, gap 0–1000 ms.");
        // TryParse also accepts numeric text such as "7", so IsDefined rejects undefined values.
        // Names match case-sensitively, and StopBits.None is refused.
        if (!Enum.TryParse(Parity, out Parity p) || !Enum.IsDefined(p) ||
            !Enum.TryParse(StopBits, out System.IO.Ports.StopBits stop) || !Enum.IsDefined(stop) || stop == System.IO.Ports.StopBits.None ||
            !Enum.TryParse(Handshake, out Handshake h) || !Enum.IsDefined(h))
            throw new ArgumentException("Invalid serial settings.");
    }
}
