namespace Modbus.Core;

/// <summary>One candidate working config from a port+baud search.</summary>
public record DiscoveryResult(SerialSettings Settings, int Unit, string? Exception);

/// <summary>Progress of a port+baud search.</summary>
public record DiscoveryProgress(int Completed, int Total, SerialSettings Settings, int Unit);

/// <summary>Raw-line discovery plan: ports, bauds, frame/parity and unit-id range.</summary>
public record DiscoveryPlan(
    IReadOnlyList<PortInfo> Ports,
    IReadOnlyList<int> Bauds,
    IReadOnlyList<(string Parity, string Stop)> Frames,
    int FirstUnit,
    int LastUnit,
    int PreferredUnit,
    int Function,
    int Address,
    SerialSettings Baseline);
