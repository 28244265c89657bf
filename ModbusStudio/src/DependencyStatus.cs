/*
 * Holds a dependency check result and writes it as a UTF-16 INI-style section, with the translated
 * message flattened onto one line.
 */
using System.IO;
using System.Text;
using Modbus.Core;

namespace ModbusStudio;

public record DependencyStatus(string Status, string Message, BridgeFamily Family = default)
{
    public bool CanProceed => Status is "ready" or "no-adapter";
    public void Write(string path)
    {
        File.WriteAllText(path, $"[Dependencies]\r\nStatus={Status}\r\nMessage={Localizer.TranslateText(Message).Replace('\r',' ').Replace('\n',' ')}\r\n", Encoding.Unicode);
    }
}
