/*
 * Marks a wire that reports its own frames as a direction and bytes, so ModbusClient forwards them
 * instead of tracing itself.
 */
namespace Modbus.Core;

public interface ITrafficWire : IWire
{
    event Action<string, byte[]> Trace;
}
