/*
 * Turns a resolution setting into a display option. Parse accepts the Automatic word, returning
 * (0, 0), or WIDTH×HEIGHT text within fixed bounds, and throws ArgumentException otherwise.
 * BuildLabel catches that exception to show the raw text, and Classify names the size class for
 * valid pairs.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace OblaVo.Desktop.Models;

public sealed record CaptureResolutionOption(string Value, string Label)
{
    public static CaptureResolutionOption Create(string? value)
    {
        // Blank input becomes Automatic, so Value is never empty.
        var normalized = string.IsNullOrWhiteSpace(value) ? CaptureResolutionSelection.Automatic : value.Trim();
        return new CaptureResolutionOption(normalized, BuildLabel(normalized));
    }

    public override string ToString() => Label;

    public static string BuildLabel(string value)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? CaptureResolutionSelection.Automatic : value.Trim();
        // Handled before Parse, whose (0, 0) result Classify would label SD.
        if (string.Equals(normalized, CaptureResolutionSelection.Automatic, StringComparison.OrdinalIgnoreCase))
            return CaptureResolutionSelection.Automatic;

        try
        {
            var (width, height) = CaptureResolutionSelection.Parse(normalized);
            return $"{Classify(width, height)} — {width} × {height}";
        }
        catch (ArgumentException)
        {
            // Rejected text, such as an out-of-range size, is shown unchanged instead of failing.
            return normalized;
        }
    }

    public static string Classify(int width, int height)
    {
        // A long side, short side or area each promotes the class, so orientation does not matter.
        // 1900 × 1000 reaches neither side threshold, but its 1,900,000 pixels make it Full HD.
        var longSide = Math.Max(width, height);
        var shortSide = Math.Min(width, height);
        var area = Math.Max(0, width) * Math.Max(0, height);

        if (longSide >= 3840 || shortSide >= 2160 || area >= 7_000_000) return "4K";
        if (longSide >= 2560 || shortSide >= 1440 || area >= 3_200_000) return "2K";
        if (longSide >= 1920 || shortSide >= 1080 || area >= 1_800_000) return "Full HD";
        if (longSide >= 1280 || shortSide >= 720 || area >= 800_000) return "HD";
        return "SD";
    }
}

public static class CaptureResolutionSelection
{
    public const string Automatic = "Automático";

    public static (int Width, int Height) Parse(string? value)
    {
        var normalized = value?.Trim();
        if (string.Equals(normalized, Automatic, StringComparison.OrdinalIgnoreCase))
            return (0, 0);

        // Only digits, optional spaces and x, X or × are accepted, as in "1280×720". Signs,
        // decimals and extra text fail the match.
        var match = Regex.Match(normalized ?? string.Empty, @"^([0-9]+)\s*[xX×]\s*([0-9]+)$");
        // A digit run too long for an int fails TryParse and throws the same exception as an
        // out-of-range size.
        if (!match.Success ||
            !int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var width) ||
            !int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var height) ||
            width is < 320 or > 7680 ||
            height is < 240 or > 4320)
        {
            throw new ArgumentException(
                "Escolha Automático ou informe uma resolução entre 320 × 240 e 7680 × 4320. A placa USB precisa aceitar o modo solicitado.",
                nameof(value));
        }

        return (width, height);
    }
}
