/*
 * Turns command-line arguments into a pipe name and an optional parent process id. The loop reads
 * flags in order, and a flag that needs a value takes the next argument. The pipe name, default or
 * given, is checked against a strict character pattern only after every argument has been read.
 * The result is options, an error message, or a help request.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using OblaVo.Capture.Contracts;

namespace OblaVo.CaptureHost;

internal sealed record CaptureHostOptions(string PipeName, int? ParentProcessId)
{
    private static readonly Regex ValidPipeName = new(
        "^[A-Za-z0-9._-]{1,128}$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    public static bool TryParse(string[] args, out CaptureHostOptions? options, out string? error, out bool showHelp)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Unless `--pipe` appears, the default name is used, and it must still pass the pattern
        // check. If `--pipe` is repeated, the last value wins.
        string pipeName = CaptureProtocol.DefaultPipeName;
        int? parentProcessId = null;
        showHelp = false;

        for (var index = 0; index < args.Length; index++)
        {
            switch (args[index])
            {
                case "--pipe":
                    if (!TryReadValue(args, ref index, out pipeName))
                    {
                        options = null;
                        error = "--pipe requires a value.";
                        return false;
                    }
                    break;
                case "--parent-pid":
                    // NumberStyles.None accepts only bare digits, so "+5", " 5" and "-1" fail to
                    // parse, and "0" is rejected by the positive check.
                    if (!TryReadValue(args, ref index, out var parentText) ||
                        !int.TryParse(parentText, NumberStyles.None, CultureInfo.InvariantCulture, out var parent) ||
                        parent <= 0)
                    {
                        options = null;
                        error = "--parent-pid requires a positive integer.";
                        return false;
                    }
                    parentProcessId = parent;
                    break;
                // A help flag returns at once with null options. Arguments after it are not
                // examined.
                case "--help":
                case "-h":
                case "/?":
                    options = null;
                    error = null;
                    showHelp = true;
                    return true;
                // Any argument that is not a known flag fails here, including a stray value that
                // no flag consumed.
                default:
                    options = null;
                    error = $"Unknown argument: {args[index]}";
                    return false;
            }
        }

        // Allows 1 to 128 characters drawn from ASCII letters, digits, dots, underscores and
        // hyphens. For example "capture.v2_a-b" passes, and "a/b" or an empty name fails.
        if (!ValidPipeName.IsMatch(pipeName))
        {
            options = null;
            error = "The pipe name must contain only letters, digits, dots, underscores, or hyphens.";
            return false;
        }

        options = new CaptureHostOptions(pipeName, parentProcessId);
        error = null;
        return true;
    }

    public static string Usage =>
        "OblaVo.CaptureHost [--pipe <name>] [--parent-pid <pid>]";

    /// <summary>
    /// A value must follow the flag and must not be blank. On success the shared index is advanced,
    /// so the main loop skips the consumed value.
    /// </summary>
    private static bool TryReadValue(string[] args, ref int index, out string value)
    {
        if (index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]))
        {
            value = string.Empty;
            return false;
        }

        value = args[++index];
        return true;
    }
}
