/*
 * Enumerates Windows DirectShow capture devices through the COM system device enumerator.
 * EnumerateDirectShowVideoDevices walks the video input category. For each device it reads the
 * moniker display name, plus FriendlyName and DevicePath from the property bag, and records its
 * enumeration position. The public video methods pass that list to VideoDeviceCatalog or
 * UsbVideoDeviceCatalog, and the USB catalog keeps only USB-identified devices and ranks them.
 * Audio enumeration walks the audio input category and keeps unique, non-empty friendly names in
 * sorted order. Every COM object is released in finally blocks, and on other operating systems
 * both walks return empty lists.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

internal sealed class DirectShowVideoDeviceEnumerator : IVideoDeviceEnumerator
{
    /// <summary>
    /// The two category GUIDs choose which class CreateClassEnumerator walks. The property-bag GUID
    /// is the interface id passed to BindToStorage, and the enumerator GUID is activated through
    /// Type.GetTypeFromCLSID.
    /// </summary>
    private static readonly Guid VideoInputDeviceCategory = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    private static readonly Guid AudioInputDeviceCategory = new("33D9A762-90C8-11D0-BD43-00A0C911CE86");
    private static readonly Guid PropertyBagInterface = new("55272A00-42CB-11CE-8135-00AA004BB851");
    private static readonly Guid SystemDeviceEnumerator = new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");

    /// <summary>
    /// The recording list also drops any device whose name contains the virtual-device marker
    /// string, compared case-insensitively.
    /// </summary>
    public IReadOnlyList<CaptureDeviceOption> EnumerateRecordingDevices(CancellationToken cancellationToken)
        => VideoDeviceCatalog.Create(EnumerateDirectShowVideoDevices(cancellationToken))
            .Where(device => !device.Name.Contains("OblaVo Virtual", StringComparison.OrdinalIgnoreCase))
            .ToArray();

    public IReadOnlyList<AudioDeviceOption> EnumerateAudioDevices(CancellationToken cancellationToken)
    {
        // Cancellation is checked once before any COM work, then again for each fetched moniker.
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<AudioDeviceOption>();
        }

        var devices = new List<AudioDeviceOption>();
        var knownNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        object? systemEnumerator = null;
        IEnumMoniker? monikerEnumerator = null;
        try
        {
            // The lookup throws on failure because of throwOnError. The null checks turn an
            // unexpected null type or instance into an InvalidOperationException.
            systemEnumerator = Activator.CreateInstance(
                Type.GetTypeFromCLSID(SystemDeviceEnumerator, throwOnError: true)
                ?? throw new InvalidOperationException("O enumerador de dispositivos do Windows não está disponível."))
                ?? throw new InvalidOperationException("O enumerador de dispositivos do Windows não pôde ser iniciado.");
            var deviceClass = AudioInputDeviceCategory;
            // CreateClassEnumerator uses PreserveSig, so it returns an HRESULT. Negative values
            // become exceptions; a non-zero success code such as S_FALSE, or a null enumerator,
            // yields an empty list.
            var creationResult = ((ICreateDevEnum)systemEnumerator).CreateClassEnumerator(ref deviceClass, out monikerEnumerator, 0);
            if (creationResult < 0) Marshal.ThrowExceptionForHR(creationResult);
            if (creationResult != 0 || monikerEnumerator is null) return Array.Empty<AudioDeviceOption>();

            var monikers = new IMoniker[1];
            // The audio loop continues only while Next returns 0. Any other result, including a
            // failure code, ends the walk without an exception.
            while (monikerEnumerator.Next(1, monikers, IntPtr.Zero) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var moniker = monikers[0];
                try
                {
                    var friendlyName = string.Empty;
                    object? binding = null;
                    try
                    {
                        var bagInterface = PropertyBagInterface;
                        moniker.BindToStorage(null!, null!, ref bagInterface, out binding);
                        if (binding is IPropertyBag properties)
                        {
                            friendlyName = ReadProperty(properties, "FriendlyName");
                        }
                    }
                    catch (COMException)
                    {
                        // An audio device whose property bag can't be bound is skipped. The
                        // surrounding finally blocks still release the binding and the moniker.
                        continue;
                    }
                    finally { ReleaseComObject(binding); }

                    var name = friendlyName.Trim();
                    // Duplicate names collapse case-insensitively to the first one seen. The name
                    // also serves as the device identifier.
                    if (name.Length > 0 && knownNames.Add(name))
                    {
                        devices.Add(new AudioDeviceOption(name, name));
                    }
                }
                finally
                {
                    ReleaseComObject(moniker);
                    // Clearing the slot stops a released wrapper from lingering in the reused
                    // fetch array.
                    monikers[0] = null!;
                }
            }
        }
        finally
        {
            ReleaseComObject(monikerEnumerator);
            ReleaseComObject(systemEnumerator);
        }

        // Results are sorted by name with current-culture, case-insensitive comparison.
        return devices.OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    public IReadOnlyList<CaptureDeviceOption> EnumerateUsbVideoDevices(CancellationToken cancellationToken)
        => UsbVideoDeviceCatalog.Create(EnumerateDirectShowVideoDevices(cancellationToken));

    public IReadOnlyList<CaptureDeviceOption> EnumerateVideoDevices(CancellationToken cancellationToken)
        => VideoDeviceCatalog.Create(EnumerateDirectShowVideoDevices(cancellationToken));

    private static IReadOnlyList<DirectShowVideoDevice> EnumerateDirectShowVideoDevices(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<DirectShowVideoDevice>();
        }

        var devices = new List<DirectShowVideoDevice>();
        object? systemDeviceEnumerator = null;
        IEnumMoniker? monikerEnumerator = null;
        try
        {
            systemDeviceEnumerator = Activator.CreateInstance(
                Type.GetTypeFromCLSID(SystemDeviceEnumerator, throwOnError: true)
                ?? throw new InvalidOperationException("O enumerador de dispositivos do Windows não está disponível."))
                ?? throw new InvalidOperationException("O enumerador de dispositivos do Windows não pôde ser iniciado.");

            var deviceClass = VideoInputDeviceCategory;
            var createResult = ((ICreateDevEnum)systemDeviceEnumerator).CreateClassEnumerator(ref deviceClass, out monikerEnumerator, 0);
            if (createResult < 0) Marshal.ThrowExceptionForHR(createResult);
            if (createResult != 0 || monikerEnumerator is null) return Array.Empty<DirectShowVideoDevice>();

            var monikers = new IMoniker[1];
            // The index is incremented in the finally block, so it advances for every fetched
            // moniker. Each device's index therefore stays equal to its enumeration position, even
            // when reading its properties fails.
            var directShowIndex = 0;
            while (true)
            {
                var fetchResult = monikerEnumerator.Next(1, monikers, IntPtr.Zero);
                // 1 is S_FALSE, meaning no more monikers. Negative results throw; 0 continues with
                // the fetched moniker.
                if (fetchResult == 1) break;
                if (fetchResult < 0) Marshal.ThrowExceptionForHR(fetchResult);
                cancellationToken.ThrowIfCancellationRequested();

                var moniker = monikers[0];
                try
                {
                    var monikerName = ReadMonikerName(moniker);
                    var friendlyName = string.Empty;
                    var devicePath = string.Empty;
                    object? binding = null;
                    try
                    {
                        var bagInterface = PropertyBagInterface;
                        moniker.BindToStorage(null!, null!, ref bagInterface, out binding);
                        if (binding is IPropertyBag properties)
                        {
                            friendlyName = ReadProperty(properties, "FriendlyName");
                            devicePath = ReadProperty(properties, "DevicePath");
                        }
                    }
                    catch (COMException)
                    {
                        // Sem propriedades legíveis: continua usando o moniker como fallback seguro.
                    }
                    finally { ReleaseComObject(binding); }

                    // The device is added even when its name and path are empty; the moniker name
                    // then remains the only identifier.
                    devices.Add(new DirectShowVideoDevice(directShowIndex, friendlyName, devicePath, monikerName));
                }
                finally
                {
                    ReleaseComObject(moniker);
                    monikers[0] = null!;
                    directShowIndex++;
                }
            }
        }
        finally
        {
            ReleaseComObject(monikerEnumerator);
            ReleaseComObject(systemDeviceEnumerator);
        }

        return devices;
    }

    private static string ReadMonikerName(IMoniker moniker)
    {
        try
        {
            // A null bind context is passed. A COM failure gives an empty name rather than an
            // exception.
            moniker.GetDisplayName(null!, null!, out var displayName);
            return displayName ?? string.Empty;
        }
        catch (COMException)
        {
            return string.Empty;
        }
    }

    private static string ReadProperty(IPropertyBag propertyBag, string propertyName)
    {
        // Any non-zero HRESULT, or a null value, yields an empty string. Other values are
        // converted with the invariant culture and trimmed.
        if (propertyBag.Read(propertyName, out var value, IntPtr.Zero) != 0) return string.Empty;
        return Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
    }

    private static void ReleaseComObject(object? value)
    {
        // Only runtime-callable wrappers are released. An already detached wrapper raises
        // InvalidComObjectException, which is ignored.
        if (value is not null && Marshal.IsComObject(value))
        {
            try { Marshal.ReleaseComObject(value); }
            catch (InvalidComObjectException) { }
        }
    }

    /// <summary>
    /// Declared with PreserveSig so the caller sees the raw HRESULT, including S_FALSE, instead of
    /// an exception.
    /// </summary>
    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        [PreserveSig]
        int CreateClassEnumerator([In] ref Guid deviceClass, [MarshalAs(UnmanagedType.Interface)] out IEnumMoniker enumerator, int flags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        /// <summary>
        /// Read also uses PreserveSig. A missing property comes back as a non-zero code, which
        /// ReadProperty turns into an empty string.
        /// </summary>
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string propertyName, [MarshalAs(UnmanagedType.Struct)] out object? value, nint errorLog);
        [PreserveSig]
        int Write([MarshalAs(UnmanagedType.LPWStr)] string propertyName, [In, MarshalAs(UnmanagedType.Struct)] ref object? value);
    }
}

/// <summary>
/// DirectShowIndex is the device's position in the enumeration. The three strings are empty when
/// their source could not be read.
/// </summary>
internal sealed record DirectShowVideoDevice(int DirectShowIndex, string FriendlyName, string DevicePath, string MonikerName);

/// <summary>
/// Filtra o enumerador Windows para a câmera real da estação USB. Webcams embutidas,
/// filtros/IO internos, dispositivos virtuais e qualquer dispositivo não conectado
/// por USB ficam fora da lista, além de jamais serem escolhidos como fallback.
/// </summary>
internal static class UsbVideoDeviceCatalog
{
    /// <summary>
    /// USB devices are sorted by priority, then by enumeration index. The option id is the index as
    /// invariant text, and a blank friendly name is replaced with a generic USB label.
    /// </summary>
    public static IReadOnlyList<CaptureDeviceOption> Create(IEnumerable<DirectShowVideoDevice> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);

        return devices
            .Where(IsConnectedUsbVideoDevice)
            .OrderBy(DeviceSelectionPriority)
            .ThenBy(device => device.DirectShowIndex)
            .Select(device => new CaptureDeviceOption(
                device.DirectShowIndex.ToString(CultureInfo.InvariantCulture),
                string.IsNullOrWhiteSpace(device.FriendlyName)
                    ? "Dispositivo de vídeo USB"
                    : device.FriendlyName.Trim(),
                $"Vídeo USB conectado — índice DirectShow {device.DirectShowIndex}"))
            .ToArray();
    }

    private static bool IsConnectedUsbVideoDevice(DirectShowVideoDevice device)
    {
        // A negative index is rejected before the identifiers are checked.
        if (device.DirectShowIndex < 0) return false;
        return IsUsbIdentifier(device.DevicePath) || IsUsbIdentifier(device.MonikerName);
    }

    private static bool IsUsbIdentifier(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier)) return false;
        // Matches case-insensitively on "usb#", "usb\" or "usb/" anywhere in the string. A match
        // in either the device path or the moniker name is enough.
        return identifier.Contains("usb#", StringComparison.OrdinalIgnoreCase)
            || identifier.Contains("usb\\", StringComparison.OrdinalIgnoreCase)
            || identifier.Contains("usb/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Capture cards rank 0, integrated cameras 2, and everything else 1. For example, a capture
    /// card at index 3 sorts before a generic USB camera at index 0. The policy checks receive the
    /// device path and moniker name joined by a space as the option's description.
    /// </summary>
    private static int DeviceSelectionPriority(DirectShowVideoDevice device)
    {
        var option = new CaptureDeviceOption(
            device.DirectShowIndex.ToString(CultureInfo.InvariantCulture),
            device.FriendlyName,
            device.DevicePath + " " + device.MonikerName);
        if (CaptureDeviceSelectionPolicy.IsLikelyCaptureCard(option)) return 0;
        if (CaptureDeviceSelectionPolicy.IsLikelyIntegratedCamera(option)) return 2;
        return 1;
    }
}
