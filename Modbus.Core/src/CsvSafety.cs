/*
 * Renders one value, formatted with the invariant culture, as a quoted CSV cell that spreadsheets
 * read as text.
 */
namespace Modbus.Core;

/// <summary>Defends exported CSV cells against spreadsheet formula/control payloads.</summary>
public static class CsvSafety
{
    public static string Cell(object? value)
    {
        var text = System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        var trimmed = text.TrimStart();
        var neutralizeText = text.Length > 0 && text[0] is '\t' or '\n' or '\r';
        var formula = trimmed.Length > 0 && trimmed[0] is '+' or '-' or '=' or '@';
        var numericSign = double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var number) && double.IsFinite(number);
        // A leading tab or line break always gets a quote prefix; a leading +, -, = or @ gets one
        // only when the text is not a finite number, so "-5" stays numeric while "=SUM(A1)"
        // becomes '=SUM(A1).
        if (neutralizeText || (formula && !numericSign)) text = "'" + text;
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
