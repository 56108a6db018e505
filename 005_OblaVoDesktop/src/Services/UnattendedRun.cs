using System.Security.Cryptography;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Marca uma execução sem operador, como pode ocorrer no Task Scheduler.
/// A diretiva é opt-in.
/// </summary>
internal static class UnattendedRun
{
    public const string EnvironmentVariable = "OBLAVO_UNATTENDED";

    public static bool IsActive => IsEnabled(Environment.GetEnvironmentVariable(EnvironmentVariable));

    /// <summary>
    /// Null, empty or blank means off; surrounding spaces are ignored.
    /// </summary>
    internal static bool IsEnabled(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        // Only "1", "true", "sim" or "yes" turn it on, the words in any case; "0", "no" and
        // anything else mean off.
        return normalized == "1"
            || normalized.Equals("true", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("sim", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }
}
