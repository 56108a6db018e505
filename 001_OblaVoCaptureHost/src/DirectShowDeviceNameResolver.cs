/*
 * Looks up the display name of the video input device at a given index by counting monikers in the
 * same order and manner as the format probe, then reading "FriendlyName" from that moniker's
 * property bag. The result is false, with an empty name, when not running on Windows, the index is
 * out of range, no such device exists, the name is blank, or one of the caught COM, cast or
 * argument exceptions occurs. The enumerator and each visited moniker are released before the
 * method returns.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace OblaVo.CaptureHost;

internal static class DirectShowDeviceNameResolver
{
    private static readonly Guid VideoInputDeviceCategory =
        new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    private static readonly Guid PropertyBagInterface =
        new("55272A00-42CB-11CE-8135-00AA004BB851");
    private static readonly Guid SystemDeviceEnumerator =
        new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");

    public static bool TryGetFriendlyName(int deviceIndex, out string friendlyName)
    {
        friendlyName = string.Empty;
        // Indices outside 0..32 or a non-Windows platform return false before any COM object is
        // created.
        if (deviceIndex is < 0 or > 32 || !OperatingSystem.IsWindows())
        {
            return false;
        }
        object? enumeratorObject = null;
        IEnumMoniker? enumerator = null;
        try
        {
            enumeratorObject = Activator.CreateInstance(
                Type.GetTypeFromCLSID(SystemDeviceEnumerator, true)
                ?? throw new InvalidOperationException("DirectShow system device enumerator is unavailable."))
                ?? throw new InvalidOperationException("DirectShow system device enumerator could not be started.");
            var createDeviceEnumerator = (ICreateDevEnum)enumeratorObject;
            var category = VideoInputDeviceCategory;
            var createResult = createDeviceEnumerator.CreateClassEnumerator(
                ref category,
                out enumerator,
                0);
            if (createResult < 0)
            {
                Marshal.ThrowExceptionForHR(createResult);
            }
            // A success code other than zero (S_FALSE) means the category has no devices.
            if (createResult != 0 || enumerator is null)
            {
                return false;
            }

            var monikers = new IMoniker[1];
            var index = 0;
            while (enumerator.Next(1, monikers, 0) == 0)
            {
                var moniker = monikers[0];
                try
                {
                    if (index == deviceIndex)
                    {
                        friendlyName = ReadFriendlyName(moniker);
                        // Whitespace-only names are already trimmed to empty by ReadFriendlyName,
                        // so they report false here.
                        return !string.IsNullOrWhiteSpace(friendlyName);
                    }
                }
                finally
                {
                    // Runs on the early return too, so the matched moniker is released after its
                    // name has been read.
                    ReleaseComObject(moniker);
                    monikers[0] = null!;
                    index++;
                }
            }
            return false;
        }
        catch (Exception exception) when (
            exception is COMException
                or InvalidCastException
                or InvalidOperationException
                or ArgumentException
                or NotSupportedException
                or UnauthorizedAccessException
                or NotImplementedException)
        {
            return false;
        }
        finally
        {
            ReleaseComObject(enumerator);
            ReleaseComObject(enumeratorObject);
        }
    }

    /// <summary>
    /// Returns an empty string instead of throwing when the property bag cannot be bound, has the
    /// wrong interface or lacks the property. The bag wrapper is released in every case.
    /// </summary>
    private static string ReadFriendlyName(IMoniker moniker)
    {
        object? propertyBagObject = null;
        try
        {
            var bagId = PropertyBagInterface;
            moniker.BindToStorage(null!, null!, ref bagId, out propertyBagObject);
            if (propertyBagObject is not IPropertyBag propertyBag)
            {
                return string.Empty;
            }
            // Only an HRESULT of zero counts as a successful read; the value is converted with the
            // invariant culture and trimmed.
            return propertyBag.Read("FriendlyName", out var value, nint.Zero) == 0
                ? Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty
                : string.Empty;
        }
        catch (COMException)
        {
            return string.Empty;
        }
        finally
        {
            ReleaseComObject(propertyBagObject);
        }
    }

    /// <summary>
    /// Detached wrappers raise InvalidComObjectException, which is ignored so cleanup in the
    /// finally blocks does not throw.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            try
            {
                Marshal.ReleaseComObject(value);
            }
            catch (InvalidComObjectException)
            {
            }
        }
    }

    [ComImport]
    [Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateClassEnumerator([In] ref Guid deviceClass, [MarshalAs(UnmanagedType.Interface)] out IEnumMoniker enumerator, int flags);
    }

    [ComImport]
    [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        /// <summary>
        /// Read is declared first and Write second, matching the vtable order the interface import
        /// relies on.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Read(
            [MarshalAs(UnmanagedType.LPWStr)] string propertyName,
            [MarshalAs(UnmanagedType.Struct)] out object value,
            nint errorLog);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Write(
            [MarshalAs(UnmanagedType.LPWStr)] string propertyName,
            [In, MarshalAs(UnmanagedType.Struct)] ref object value);
    }
}
