/*
 * Reads the name, informational version and file version of the assembly containing this class,
 * substituting Portuguese placeholder text for any missing value. It then builds display labels, a
 * window title and a tooltip from them, all fixed at construction; Current holds the one shared
 * instance.
 */
using System;
using System.Reflection;

namespace OblaVo.Desktop.Services;

public sealed class ApplicationBuildInfo
{
    private ApplicationBuildInfo(Assembly desktopAssembly)
    {
        SourceAssemblyName = desktopAssembly.GetName().Name ?? "não informado";
        InformationalVersion = desktopAssembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "não informada";
        // Keeps only the text before the first '+', so "1.4.0+abc123" becomes "1.4.0"; without a
        // '+' the whole string, placeholder included, is kept.
        ProductVersion = InformationalVersion.Split('+')[0];
        BuildCode = desktopAssembly
            .GetCustomAttribute<AssemblyFileVersionAttribute>()
            ?.Version ?? "não informado";

        // Exact, case-sensitive match on the assembly name; any other name, including the
        // placeholder, yields "OblaVo".
        var productName = string.Equals(
                SourceAssemblyName,
                "OblaVoLegacy",
                StringComparison.Ordinal)
            ? "OblaVo Legacy"
            : "OblaVo";

        VersionLabel = $"Versão {ProductVersion}";
        BuildCodeLabel = $"Compilação {BuildCode}";
        WindowTitle = $"{productName} — {VersionLabel} · {BuildCodeLabel}";
        DetailToolTip =
            $"Versão do produto: {InformationalVersion}" +
            $"\nCódigo da compilação (FileVersion): {BuildCode}" +
            $"\nAssembly carregada: {SourceAssemblyName}";
    }

    public string SourceAssemblyName { get; }

    public string InformationalVersion { get; }

    public string ProductVersion { get; }

    public string BuildCode { get; }

    public string VersionLabel { get; }

    public string BuildCodeLabel { get; }

    public string WindowTitle { get; }

    public string DetailToolTip { get; }

    public static ApplicationBuildInfo Current { get; } =
        new(typeof(ApplicationBuildInfo).Assembly);
}
