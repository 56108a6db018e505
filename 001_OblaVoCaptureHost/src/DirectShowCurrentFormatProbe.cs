/*
 * Reads the format a DirectShow video capture device reports as current, and turns its video
 * header bytes into width, height, frame rate and subtype. TryRead finds the device by counting
 * video input monikers up to the requested index and binds that one to a filter. It adds the
 * filter to a new filter graph, then asks the capture graph builder for the stream configuration
 * interface on the filter's capture pin. It copies the format block out of the returned media type
 * and hands it to TryParseFormat. TryParseFormat is public and works on raw bytes alone, so it can
 * parse a header without a device.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace OblaVo.CaptureHost;

internal sealed record DirectShowCurrentFormat(
    int Width,
    int Height,
    double FramesPerSecond,
    Guid Subtype);

internal static partial class DirectShowCurrentFormatProbe
{
    internal static readonly Guid VideoInfo = new("05589F80-C356-11CE-BF01-00AA0055595A");
    internal static readonly Guid VideoInfo2 = new("F72A76A0-EB0A-11D0-ACE4-0000C0CC16BA");
    private static readonly Guid DeviceEnumeratorClass = new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");
    private static readonly Guid VideoInputCategory = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    private static readonly Guid CaptureGraphBuilderClass = new("BF87B6E1-8C27-11D0-B3F0-00AA003761C5");
    private static readonly Guid FilterGraphClass = new("E436EBB3-524F-11CE-9F53-0020AF0BA770");
    private static readonly Guid CapturePinCategory = new("FB6C4281-0353-11D1-905F-0000C0CC16BA");
    private static readonly Guid VideoMediaType = new("73646976-0000-0010-8000-00AA00389B71");
    private const int MaximumFormatBytes = 65_536;

    /// <summary>
    /// Managed mirror of the DirectShow AM_MEDIA_TYPE layout, read with PtrToStructure; the BOOL
    /// fields are ints so field offsets match.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AmMediaType
    {
        public Guid MajorType;
        public Guid Subtype;
        public int FixedSizeSamples;
        public int TemporalCompression;
        public uint SampleSize;
        public Guid FormatType;
        public nint UnknownPointer;
        public uint FormatSize;
        public nint FormatPointer;
    }

    /// <summary>
    /// Returns false with a short reason code rather than throwing for the listed COM, cast and
    /// argument failures. COM objects and native memory acquired along the way are released in the
    /// finally block on every path.
    /// </summary>
    public static bool TryRead(int deviceIndex, Action<string, string?> trace, out DirectShowCurrentFormat? format, out string reason)
    {
        format = null;
        reason = "format-unavailable";
        // Indices outside 0..32 are rejected before any COM object is created.
        if (deviceIndex is < 0 or > 32)
        {
            reason = "invalid-device-index";
            return false;
        }

        object? enumeratorObject = null;
        IEnumMoniker? monikers = null;
        object? filterObject = null;
        object? graphObject = null;
        object? builderObject = null;
        object? streamConfigObject = null;
        nint mediaPointer = 0;
        nint streamConfigPointer = 0;
        try
        {
            trace("device.format-probe.enumerate.begin", null);
            enumeratorObject = CreateComObject(DeviceEnumeratorClass);
            var enumerator = (ICreateDevEnum)enumeratorObject;
            var category = VideoInputCategory;
            var enumerateResult = enumerator.CreateClassEnumerator(ref category, out monikers!, 0);
            // Failure codes throw here; a success code other than zero (S_FALSE, an empty
            // category) then falls through to "no-video-device".
            ThrowIfFailed(enumerateResult);
            if (enumerateResult != 0 || monikers is null)
            {
                reason = "no-video-device";
                return false;
            }

            var buffer = new IMoniker[1];
            var index = 0;
            // Monikers are counted in enumeration order, so index 2 binds the third device
            // returned; the loop ends early once that device is bound.
            while (monikers.Next(1, buffer, 0) == 0)
            {
                var moniker = buffer[0];
                try
                {
                    if (index == deviceIndex)
                    {
                        trace("device.format-probe.bind.begin", $"index={deviceIndex}");
                        var filterIid = typeof(IBaseFilter).GUID;
                        moniker.BindToObject(null!, null!, ref filterIid, out filterObject);
                        trace("device.format-probe.bind.end", null);
                        break;
                    }
                }
                finally
                {
                    // Each moniker is released as soon as it has been visited, including the bound
                    // one, since the filter is a separate object; index advances here even on the
                    // break.
                    ReleaseComObject(moniker);
                    buffer[0] = null!;
                    index++;
                }
            }
            trace("device.format-probe.enumerate.end", null);
            var filter = filterObject as IBaseFilter;
            if (filter is null)
            {
                reason = "device-index-unavailable";
                return false;
            }

            graphObject = CreateComObject(FilterGraphClass);
            builderObject = CreateComObject(CaptureGraphBuilderClass);
            var graph = (IGraphBuilder)graphObject;
            var builder = (ICaptureGraphBuilder2)builderObject;
            ThrowIfFailed(builder.SetFiltergraph(graph));
            ThrowIfFailed(graph.AddFilter(filter, "OblaVo USB format probe"));

            var pinCategory = CapturePinCategory;
            var mediaType = VideoMediaType;
            var streamConfigIid = typeof(IAMStreamConfig).GUID;
            trace("device.format-probe.find-interface.begin", null);
            // The category and media type arguments limit the search to the capture pin's video
            // stream.
            ThrowIfFailed(builder.FindInterface(ref pinCategory, ref mediaType, filter, ref streamConfigIid, out streamConfigPointer));
            trace("device.format-probe.find-interface.end", null);
            if (streamConfigPointer == 0)
            {
                reason = "stream-config-unavailable";
                return false;
            }
            // The wrapper takes its own reference, so the raw reference from FindInterface is
            // released and zeroed to keep the finally block from releasing it a second time.
            streamConfigObject = Marshal.GetObjectForIUnknown(streamConfigPointer);
            Marshal.Release(streamConfigPointer);
            streamConfigPointer = 0;

            var streamConfig = (IAMStreamConfig)streamConfigObject;
            trace("device.format-probe.get-format.begin", null);
            ThrowIfFailed(streamConfig.GetFormat(out mediaPointer));
            trace("device.format-probe.get-format.end", null);
            if (mediaPointer == 0)
            {
                reason = "empty-media-type";
                return false;
            }
            var media = Marshal.PtrToStructure<AmMediaType>(mediaPointer);
            // Only a video major type is parsed; any other type returns "not-video" and the media
            // type is still freed in finally.
            if (media.MajorType != VideoMediaType)
            {
                reason = "not-video";
                return false;
            }
            // MaximumFormatBytes caps the managed copy at 64 KiB; an empty, missing or larger
            // block is refused before Marshal.Copy reads native memory.
            if (media.FormatPointer == 0 || media.FormatSize == 0 || media.FormatSize > MaximumFormatBytes)
            {
                reason = "invalid-format-buffer";
                return false;
            }
            var bytes = new byte[(int)media.FormatSize];
            Marshal.Copy(media.FormatPointer, bytes, 0, bytes.Length);
            return TryParseFormat(media.FormatType, media.Subtype, bytes, out format, out reason);
        }
        catch (Exception exception) when (
            exception is COMException or InvalidCastException or ArgumentException or InvalidOperationException or NotSupportedException
                or UnauthorizedAccessException or NotImplementedException)
        {
            // The reason carries the exception type name and HRESULT as eight hex digits, for
            // example "probe-failed-COMException-0x80004005".
            reason = $"probe-failed-{exception.GetType().Name}-0x{exception.HResult:X8}";
            return false;
        }
        finally
        {
            trace("device.format-probe.release.begin", null);
            if (mediaPointer != 0)
            {
                FreeMediaType(mediaPointer);
            }
            if (streamConfigPointer != 0)
            {
                Marshal.Release(streamConfigPointer);
            }
            // Wrappers are released starting with the stream configuration and ending with the
            // device enumerator; null entries are skipped by ReleaseComObject.
            var objects = new object?[] { streamConfigObject, builderObject, graphObject, filterObject, monikers, enumeratorObject };
            for (var outer = 0; outer < objects.Length; outer++)
            {
                var value = objects[outer];
                var duplicate = false;
                // Two variables can hold the same runtime wrapper, and releasing it twice would
                // drop its count twice, so each reference is released only the first time it
                // appears.
                for (var inner = 0; inner < outer; inner++)
                {
                    duplicate |= ReferenceEquals(value, objects[inner]);
                }
                if (!duplicate)
                {
                    ReleaseComObject(value);
                }
            }
            trace("device.format-probe.release.end", null);
        }
    }

    /// <summary>
    /// Offsets point at the BITMAPINFOHEADER inside VIDEOINFOHEADER (48) and VIDEOINFOHEADER2 (72);
    /// any other format type is refused.
    /// </summary>
    public static bool TryParseFormat(Guid formatType, Guid subtype, byte[]? bytes, out DirectShowCurrentFormat? format, out string reason)
    {
        format = null;
        var offset = formatType == VideoInfo ? 48 : formatType == VideoInfo2 ? 72 : -1;
        if (offset < 0)
        {
            reason = "unsupported-video-header";
            return false;
        }
        // The array must hold at least the offset plus the 40-byte bitmap header, so every
        // fixed-offset read below stays in range.
        if (bytes is null || bytes.Length < offset + 40 || bytes.Length > MaximumFormatBytes)
        {
            reason = "truncated-or-oversized-video-header";
            return false;
        }

        var biSize = BitConverter.ToUInt32(bytes, offset);
        // The length check above guarantees bytes.Length is at least offset + 40, so the unsigned
        // subtraction cannot wrap.
        if (biSize < 40 || biSize > (uint)bytes.Length - (uint)offset)
        {
            reason = "invalid-bitmap-header-size";
            return false;
        }
        var width = BitConverter.ToInt32(bytes, offset + 4);
        // A negative height marks a top-down bitmap, so the magnitude is used; widening to long
        // first keeps Math.Abs from overflowing on int.MinValue.
        var height = Math.Abs((long)BitConverter.ToInt32(bytes, offset + 8));
        var planes = BitConverter.ToUInt16(bytes, offset + 12);
        // Limits are 7680 by 4320 with exactly one plane; anything else is reported as implausible
        // instead of being returned.
        if (width <= 0 || width > 7680 || height <= 0 || height > 4320 || planes != 1)
        {
            reason = "implausible-usb-dimensions";
            return false;
        }
        // AvgTimePerFrame sits at offset 40 in both header types, so no per-type offset is needed.
        var averageTimePerFrame = BitConverter.ToInt64(bytes, 40);
        // The value is in 100-nanosecond units: 333333 gives 10_000_000 / 333333 ≈ 30.0 frames per
        // second, and zero or negative gives 0.
        var framesPerSecond = averageTimePerFrame > 0 ? 10_000_000d / averageTimePerFrame : 0d;
        // Rates outside 0.2..240 are reported as 0 rather than failing the parse, so dimensions
        // still come back when the rate is unusable.
        if (framesPerSecond is < 0.2 or > 240)
        {
            framesPerSecond = 0;
        }
        format = new DirectShowCurrentFormat(width, (int)height, framesPerSecond, subtype);
        reason = "usb-current-or-preferred-format";
        return true;
    }

    /// <summary>
    /// Both a missing class and a failed activation become InvalidOperationException, which
    /// TryRead's catch filter turns into a reason code.
    /// </summary>
    private static object CreateComObject(Guid classId)
    {
        return Activator.CreateInstance(
            Type.GetTypeFromCLSID(classId, throwOnError: true)
            ?? throw new InvalidOperationException("DirectShow COM class unavailable."))
            ?? throw new InvalidOperationException("DirectShow COM activation failed.");
    }

    /// <summary>
    /// Only negative HRESULTs throw; zero and other success codes return so callers can test them
    /// themselves.
    /// </summary>
    private static void ThrowIfFailed(int result)
    {
        if (result < 0)
        {
            Marshal.ThrowExceptionForHR(result);
        }
    }

    /// <summary>
    /// Frees the format block, releases the optional IUnknown and then frees the structure itself;
    /// the finally keeps the outer block freed even if reading the structure throws.
    /// </summary>
    private static void FreeMediaType(nint pointer)
    {
        try
        {
            var media = Marshal.PtrToStructure<AmMediaType>(pointer);
            if (media.FormatPointer != 0)
            {
                Marshal.FreeCoTaskMem(media.FormatPointer);
            }
            if (media.UnknownPointer != 0)
            {
                Marshal.Release(media.UnknownPointer);
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(pointer);
        }
    }

    /// <summary>
    /// A wrapper that is already detached from its COM object raises InvalidComObjectException,
    /// which is ignored so cleanup can continue with the remaining objects.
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
    [Guid("56A868A9-0AD4-11CE-B03A-0020AF0BA770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphBuilder
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int AddFilter([MarshalAs(UnmanagedType.Interface)] IBaseFilter filter, [MarshalAs(UnmanagedType.LPWStr)] string? name);
    }

    [ComImport]
    [Guid("93E5A4E0-2D50-11D2-ABFA-00A0C9C6E38D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICaptureGraphBuilder2
    {
        /// <summary>
        /// The methods are declared in vtable order, so GetFiltergraph and SetOutputFileName must
        /// stay ahead of FindInterface for it to reach the right slot.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetFiltergraph([MarshalAs(UnmanagedType.Interface)] IGraphBuilder graph);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetFiltergraph(out nint graph);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetOutputFileName([In] ref Guid type, [MarshalAs(UnmanagedType.LPWStr)] string file, out nint filter, out nint sink);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int FindInterface(
            [In] ref Guid category,
            [In] ref Guid type,
            [MarshalAs(UnmanagedType.Interface)] IBaseFilter filter,
            [In] ref Guid interfaceId,
            out nint result);
    }

    [ComImport]
    [Guid("C6E13340-30AC-11D0-A18C-00A0C9118956")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAMStreamConfig
    {
        /// <summary>
        /// SetFormat must stay ahead of GetFormat to keep the vtable slot order.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetFormat(nint mediaType);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetFormat(out nint mediaType);
    }
}
