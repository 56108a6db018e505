/*
 * Queries a DirectShow video input device, chosen by its position in the video input enumeration,
 * for the capture formats it advertises, and turns them into width, height, frame rate and subtype
 * records. TryRead creates the device enumerator and binds the chosen device's filter. It adds
 * that filter to a filter graph so the capture graph builder can find its stream configuration
 * interface, then walks each capability, parsing the format block's bitmap header and deriving a
 * frame rate. Results are reduced to one mode per resolution and subtype, then ordered by pixel
 * count, subtype preference and frame rate; the public helpers pick, test or describe modes from
 * such a list. COM objects and unmanaged buffers are released in finally blocks, and the listed
 * exception types become short reason strings instead of propagating.
 */
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace OblaVo.CaptureHost;

internal sealed record DirectShowCaptureMode(
    int Width,
    int Height,
    double FramesPerSecond,
    Guid Subtype);

internal static partial class DirectShowCaptureCapabilities
{
    /// <summary>
    /// Upper bound on the capability count a device may report; a larger count is treated as
    /// invalid rather than iterated.
    /// </summary>
    private const int MaximumModes = 512;
    /// <summary>
    /// Caps the size of a format block copied into managed memory; larger blocks are skipped in
    /// TryRead and rejected again by TryParseMode.
    /// </summary>
    private const int MaximumFormatBytes = 64 * 1024;
    private static readonly Guid DeviceEnumeratorClass = new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");
    private static readonly Guid VideoInputCategory = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    private static readonly Guid CaptureGraphBuilderClass = new("BF87B6E1-8C27-11D0-B3F0-00AA003761C5");
    private static readonly Guid FilterGraphClass = new("E436EBB3-524F-11CE-9F53-0020AF0BA770");
    private static readonly Guid CapturePinCategory = new("FB6C4281-0353-11D1-905F-0000C0CC16BA");
    private static readonly Guid VideoMediaType = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid VideoInfo = new("05589F80-C356-11CE-BF01-00AA0055595A");
    private static readonly Guid VideoInfo2 = new("F72A76A0-EB0A-11D0-ACE4-0000C0CC16BA");
    private static readonly Guid SubtypeMjpg = new("47504A4D-0000-0010-8000-00AA00389B71");
    private static readonly Guid SubtypeNv12 = new("3231564E-0000-0010-8000-00AA00389B71");
    private static readonly Guid SubtypeYuy2 = new("32595559-0000-0010-8000-00AA00389B71");

    /// <summary>
    /// Size of the managed capability struct; ApplyPreferredCadence reads the buffer only when the
    /// device's reported capability size is at least this, so it never reads past the buffer.
    /// </summary>
    private static readonly int CapsStructSize = Marshal.SizeOf<VideoStreamConfigCaps>();

    public static bool TryRead(
        int deviceIndex,
        Action<string, string?> trace,
        out IReadOnlyList<DirectShowCaptureMode> modes,
        out string reason)
    {
        // Outputs are preset so every early return leaves an empty list and a defined reason.
        modes = Array.Empty<DirectShowCaptureMode>();
        reason = "capabilities-unavailable";
        if (deviceIndex < 0 || deviceIndex > 32)
        {
            reason = "invalid-device-index";
            return false;
        }

        object? enumeratorObject = null;
        IEnumMoniker? enumerator = null;
        object? selectedFilterObject = null;
        object? graphObject = null;
        object? builderObject = null;
        object? streamConfigObject = null;
        IntPtr streamConfigPointer = IntPtr.Zero;

        try
        {
            enumeratorObject = CreateComObject(DeviceEnumeratorClass);
            var createDevEnum = (ICreateDevEnum)enumeratorObject;
            var category = VideoInputCategory;
            var createResult = createDevEnum.CreateClassEnumerator(ref category, out enumerator, 0);
            // Negative HRESULTs throw and land in the catch below; a positive success code such as
            // S_FALSE, which the enumerator returns for an empty category, falls through to the
            // no-device result.
            ThrowIfFailed(createResult);
            if (createResult != 0 || enumerator is null)
            {
                reason = "no-video-device";
                return false;
            }

            var monikers = new IMoniker[1];
            var currentIndex = 0;
            // Next returns 0 only while it yields a moniker, so the loop ends when the devices run
            // out or on failure.
            while (enumerator.Next(1, monikers, IntPtr.Zero) == 0)
            {
                var moniker = monikers[0];
                try
                {
                    if (currentIndex == deviceIndex)
                    {
                        var filterIid = typeof(IBaseFilter).GUID;
                        // Binding produces a separate filter object, so the moniker can still be
                        // released in the finally below even for the selected device.
                        moniker.BindToObject(null, null, ref filterIid, out selectedFilterObject);
                        break;
                    }
                }
                finally
                {
                    ReleaseComObject(moniker);
                    // Clearing the slot and advancing the counter in finally keeps the index
                    // correct for every moniker, whether or not it was bound.
                    monikers[0] = null!;
                    currentIndex++;
                }
            }

            // Reached with no filter when the enumeration ended before deviceIndex, for example
            // index 2 with only two devices.
            if (selectedFilterObject is not IBaseFilter selectedFilter)
            {
                reason = "device-index-unavailable";
                return false;
            }

            graphObject = CreateComObject(FilterGraphClass);
            builderObject = CreateComObject(CaptureGraphBuilderClass);
            var graph = (IGraphBuilder)graphObject;
            var builder = (ICaptureGraphBuilder2)builderObject;
            // The builder must be attached to a graph that contains the filter before
            // FindInterface can locate the capture pin's stream configuration.
            ThrowIfFailed(builder.SetFiltergraph(graph));
            ThrowIfFailed(graph.AddFilter(selectedFilter, "OblaVo USB capabilities probe"));

            var pinCategory = CapturePinCategory;
            var mediaType = VideoMediaType;
            var streamConfigIid = typeof(IAMStreamConfig).GUID;
            ThrowIfFailed(builder.FindInterface(
                ref pinCategory,
                ref mediaType,
                selectedFilter,
                ref streamConfigIid,
                out streamConfigPointer));
            if (streamConfigPointer == IntPtr.Zero)
            {
                reason = "stream-config-unavailable";
                return false;
            }

            // The runtime wrapper takes its own reference, so the raw pointer's reference is
            // released at once and zeroed so the finally block does not release it a second time.
            streamConfigObject = Marshal.GetObjectForIUnknown(streamConfigPointer);
            Marshal.Release(streamConfigPointer);
            streamConfigPointer = IntPtr.Zero;
            var streamConfig = (IAMStreamConfig)streamConfigObject;

            ThrowIfFailed(streamConfig.GetNumberOfCapabilities(out var count, out var capsSize));
            // Rejects zero, negative or oversized counts and capability sizes before allocating
            // the shared buffer.
            if (count <= 0 || capsSize <= 0 || count > MaximumModes || capsSize > 4096)
            {
                reason = "invalid-capability-count";
                return false;
            }

            // One buffer is reused for every index; GetStreamCaps overwrites it on each call, so
            // it must be read for the current mode before the next iteration.
            var capsBuffer = Marshal.AllocCoTaskMem(capsSize);
            var discovered = new List<DirectShowCaptureMode>(count);
            try
            {
                for (var index = 0; index < count; index++)
                {
                    var mediaTypePointer = IntPtr.Zero;
                    try
                    {
                        var result = streamConfig.GetStreamCaps(index, out mediaTypePointer, capsBuffer);
                        // A failing or empty capability is skipped rather than aborting the whole
                        // probe.
                        if (result < 0 || mediaTypePointer == IntPtr.Zero)
                            continue;

                        var header = Marshal.PtrToStructure<AmMediaType>(mediaTypePointer);
                        if (header.MajorType != VideoMediaType ||
                            header.FormatPointer == IntPtr.Zero ||
                            header.FormatSize == 0 ||
                            header.FormatSize > MaximumFormatBytes)
                        {
                            continue;
                        }

                        // The format block is copied into a managed array so parsing is bounded by
                        // the length checked above.
                        var bytes = new byte[header.FormatSize];
                        Marshal.Copy(header.FormatPointer, bytes, 0, bytes.Length);
                        if (TryParseMode(header.FormatType, header.Subtype, bytes, out var capability))
                            discovered.Add(ApplyPreferredCadence(capability!, capsBuffer, capsSize));
                    }
                    finally
                    {
                        // The media type returned by GetStreamCaps is owned by the caller and must
                        // be freed even when the entry was skipped.
                        if (mediaTypePointer != IntPtr.Zero)
                            FreeMediaType(mediaTypePointer);
                    }
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(capsBuffer);
            }

            if (discovered.Count == 0)
            {
                reason = "no-capabilities";
                return false;
            }

            // Keeps one mode per resolution and subtype, then sorts largest area first, then by
            // SubtypePriority, then by frame rate, so the first entry is the best mode.
            modes = discovered
                .GroupBy(mode => new { mode.Width, mode.Height, mode.Subtype })
                .Select(SelectPreferredCadence)
                .OrderByDescending(mode => (long)mode.Width * mode.Height)
                .ThenByDescending(mode => SubtypePriority(mode.Subtype))
                .ThenByDescending(mode => mode.FramesPerSecond)
                .ToArray();
            reason = "ok";
            return true;
        }
        catch (Exception exception) when
            (exception is COMException or InvalidCastException or ArgumentException or
                InvalidOperationException or NotSupportedException or UnauthorizedAccessException or NotImplementedException)
        {
            // Encodes the exception type name and its HResult as eight hex digits into the reason,
            // so callers get a string instead of an exception; other exception types still
            // propagate.
            reason = $"capabilities-failed-{exception.GetType().Name}-0x{exception.HResult:X8}";
            return false;
        }
        finally
        {
            if (streamConfigPointer != IntPtr.Zero)
                Marshal.Release(streamConfigPointer);
            // Release order runs from the stream configuration down to the enumerator object;
            // enumerator and enumeratorObject can be the same wrapper, so the reference check
            // below releases each distinct object only once.
            var comObjects = new object?[] { streamConfigObject, builderObject, graphObject, selectedFilterObject, enumerator, enumeratorObject };
            for (var index = 0; index < comObjects.Length; index++)
            {
                var value = comObjects[index];
                var duplicate = false;
                for (var i = 0; i < index; i++)
                {
                    duplicate |= ReferenceEquals(value, comObjects[i]);
                }

                if (!duplicate)
                    ReleaseComObject(value);
            }

            // Tracing runs on every path, success or failure, after cleanup.
            trace("device.capabilities-probe.release", null);
        }
    }

    /// <summary>
    /// Returns null for an empty list; because IsBetter is strict, ties keep the earliest entry,
    /// which for TryRead's sorted output is the first element.
    /// </summary>
    public static DirectShowCaptureMode? SelectHighest(IReadOnlyList<DirectShowCaptureMode> modes)
    {
        DirectShowCaptureMode? selected = null;
        foreach (var mode in modes)
        {
            if (selected is null || IsBetter(mode, selected))
                selected = mode;
        }
        return selected;
    }

    private static DirectShowCaptureMode SelectPreferredCadence(
        IEnumerable<DirectShowCaptureMode> group)
    {
        // Modes with a usable frame rate are preferred; the whole group is the fallback only when
        // none has one.
        var cadenced = group.Where(mode => mode.FramesPerSecond > 0).ToArray();
        var candidates = cadenced.Length > 0 ? cadenced : group.ToArray();
        // Picks the fastest rate not above 30.5, else the slowest available: rates {60, 30, 15}
        // give 30 and {60, 50} give 50; all-zero groups return their first zero-rate mode, and
        // groups from GroupBy are never empty, so First cannot throw.
        return candidates
                .Where(mode => mode.FramesPerSecond <= 30.5)
                .OrderByDescending(mode => mode.FramesPerSecond)
                .FirstOrDefault()
            ?? candidates.OrderBy(mode => mode.FramesPerSecond).First();
    }

    /// <summary>
    /// Matches on resolution only, ignoring subtype and frame rate.
    /// </summary>
    public static bool Supports(
        IReadOnlyList<DirectShowCaptureMode> modes,
        int width,
        int height)
    {
        foreach (var mode in modes)
        {
            if (mode.Width == width && mode.Height == height)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the first mode with the resolution; on TryRead's ordering that is the one with the
    /// highest subtype priority.
    /// </summary>
    public static DirectShowCaptureMode? SelectForResolution(
        IReadOnlyList<DirectShowCaptureMode> modes,
        int width,
        int height)
    {
        foreach (var mode in modes)
        {
            if (mode.Width == width && mode.Height == height)
                return mode;
        }
        return null;
    }

    /// <summary>
    /// Lists distinct resolutions in list order, at most maximum of them, for example "1920×1080,
    /// 1280×720".
    /// </summary>
    public static string DescribeModes(IReadOnlyList<DirectShowCaptureMode> modes, int maximum = 8)
    {
        var summaries = modes
            .Select(mode => $"{mode.Width}×{mode.Height}")
            .Distinct(StringComparer.Ordinal)
            .Take(maximum)
            .ToArray();
        return summaries.Length == 0 ? string.Empty : string.Join(", ", summaries);
    }

    private static bool IsBetter(
        DirectShowCaptureMode candidate,
        DirectShowCaptureMode current)
    {
        // Pixel counts are computed in long so large width and height products cannot overflow
        // int.
        var candidatePixels = (long)candidate.Width * candidate.Height;
        var currentPixels = (long)current.Width * current.Height;
        if (candidatePixels != currentPixels)
            return candidatePixels > currentPixels;
        var candidateSubtype = SubtypePriority(candidate.Subtype);
        var currentSubtype = SubtypePriority(current.Subtype);
        if (candidateSubtype != currentSubtype)
            return candidateSubtype > currentSubtype;
        return candidate.FramesPerSecond > current.FramesPerSecond;
    }

    /// <summary>
    /// Ranks SubtypeMjpg above SubtypeNv12 above SubtypeYuy2; any other subtype ranks lowest with
    /// 0.
    /// </summary>
    private static int SubtypePriority(Guid subtype)
    {
        if (subtype == SubtypeMjpg)
            return 3;
        if (subtype == SubtypeNv12)
            return 2;
        return subtype == SubtypeYuy2 ? 1 : 0;
    }

    private static DirectShowCaptureMode ApplyPreferredCadence(
        DirectShowCaptureMode mode,
        IntPtr capabilityBuffer,
        int capabilitySize)
    {
        // Without a buffer at least as large as the struct, the mode keeps the frame rate parsed
        // from its format block.
        if (capabilityBuffer == IntPtr.Zero || capabilitySize < CapsStructSize)
            return mode;
        try
        {
            var caps = Marshal.PtrToStructure<VideoStreamConfigCaps>(capabilityBuffer);
            // The maximum frame interval gives the lowest rate and the minimum interval the
            // highest, so a valid range has maximumFps no greater than minimumFps.
            var maximumFps = PlausibleFps(caps.MaxFrameInterval);
            var minimumFps = PlausibleFps(caps.MinFrameInterval);
            if (maximumFps <= 0 || minimumFps <= 0 || maximumFps > minimumFps)
                return mode;
            // Clamps 30 into the supported range and replaces the parsed rate: intervals 333,333
            // and 2,000,000 give about 30.0 and 5, so 30; a shortest interval of 666,666 gives 15,
            // so 15.
            var preferred = Math.Clamp(30.0, maximumFps, minimumFps);
            return mode with { FramesPerSecond = preferred };
        }
        catch (Exception exception) when (exception is ArgumentException or
            MissingMethodException)
        {
            return mode;
        }
    }

    /// <summary>
    /// Intervals are in 100-nanosecond units, so 333,333 becomes about 30.0 fps; rates outside 0.2
    /// to 240 or non-finite return 0, meaning unusable.
    /// </summary>
    private static double PlausibleFps(long frameInterval)
    {
        if (frameInterval <= 0)
            return 0;
        var fps = 10_000_000.0 / frameInterval;
        return double.IsFinite(fps) && fps >= 0.2 && fps <= 240 ? fps : 0;
    }

    private static bool TryParseMode(
        Guid formatType,
        Guid subtype,
        byte[] bytes,
        out DirectShowCaptureMode? mode)
    {
        mode = null;
        // Selects where the bitmap header starts inside the format block, 48 for VideoInfo and 72
        // for VideoInfo2; other format types are not parsed, and the block must also hold the
        // header's 40 bytes.
        var offset = formatType == VideoInfo ? 48 : formatType == VideoInfo2 ? 72 : -1;
        if (offset < 0 || bytes.Length < offset + 40 || bytes.Length > MaximumFormatBytes)
            return false;

        var headerSize = BitConverter.ToUInt32(bytes, offset);
        // The header must declare at least 40 bytes and fit within the remaining block.
        if (headerSize < 40 || headerSize > (uint)(bytes.Length - offset))
            return false;

        var width = BitConverter.ToInt32(bytes, offset + 4);
        // Height is made absolute because a bitmap header may store a negative height for top-down
        // images; the long cast keeps Math.Abs from overflowing on int.MinValue.
        var height = Math.Abs((long)BitConverter.ToInt32(bytes, offset + 8));
        var planes = BitConverter.ToUInt16(bytes, offset + 12);
        // Limits resolutions to at most 7680 by 4320 and requires one plane.
        if (width <= 0 || width > 7680 || height <= 0 || height > 4320 || planes != 1)
            return false;

        // The average frame time sits at byte 40 in both VideoInfo layouts, ahead of the bitmap
        // header.
        var frameInterval = BitConverter.ToInt64(bytes, 40);
        var fps = frameInterval > 0 ? 10_000_000.0 / frameInterval : 0;
        // An out-of-range or missing interval becomes 0, which SelectPreferredCadence treats as
        // having no usable cadence.
        if (fps < 0.2 || fps > 240)
            fps = 0;

        mode = new DirectShowCaptureMode(width, (int)height, fps, subtype);
        return true;
    }

    private static object CreateComObject(Guid classId)
    {
        // Passing true makes an unknown class ID throw instead of returning null.
        var type = Type.GetTypeFromCLSID(classId, true)
            ?? throw new InvalidOperationException("DirectShow COM class unavailable.");
        return Activator.CreateInstance(type)
            ?? throw new InvalidOperationException("DirectShow COM activation failed.");
    }

    private static void ThrowIfFailed(int result)
    {
        // Only negative HRESULTs are failures; positive success codes pass through silently.
        if (result < 0)
            Marshal.ThrowExceptionForHR(result);
    }

    private static void FreeMediaType(IntPtr pointer)
    {
        // Frees the format block and the optional interface pointer inside the media type, then
        // the media type itself; the outer free runs even if reading the struct throws.
        try
        {
            var mediaType = Marshal.PtrToStructure<AmMediaType>(pointer);
            if (mediaType.FormatPointer != IntPtr.Zero)
                Marshal.FreeCoTaskMem(mediaType.FormatPointer);
            if (mediaType.UnknownPointer != IntPtr.Zero)
                Marshal.Release(mediaType.UnknownPointer);
        }
        finally
        {
            Marshal.FreeCoTaskMem(pointer);
        }
    }

    private static void ReleaseComObject(object? value)
    {
        // Null and non-COM values are ignored, and a wrapper already detached from its COM object
        // is tolerated, so cleanup never throws from here.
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

    /// <summary>
    /// Sequential layout must match the native capability struct field for field, since it is read
    /// straight from the buffer filled by GetStreamCaps.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct VideoStreamConfigCaps
    {
        public Guid Guid;
        public int VideoStandard;
        public int InputWidth;
        public int InputHeight;
        public int MinCroppingWidth;
        public int MinCroppingHeight;
        public int MaxCroppingWidth;
        public int MaxCroppingHeight;
        public int CropGranularityX;
        public int CropGranularityY;
        public int CropAlignX;
        public int CropAlignY;
        public int MinOutputWidth;
        public int MinOutputHeight;
        public int MaxOutputWidth;
        public int MaxOutputHeight;
        public int OutputGranularityX;
        public int OutputGranularityY;
        public int StretchTapsX;
        public int StretchTapsY;
        public int ShrinkTapsX;
        public int ShrinkTapsY;
        public long MinFrameInterval;
        public long MaxFrameInterval;
        public int MinBitsPerSecond;
        public int MaxBitsPerSecond;
    }

    /// <summary>
    /// Must match the native media type layout exactly; FreeMediaType and TryRead read the format
    /// pointer, size and interface pointer from it.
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
        public IntPtr UnknownPointer;
        public uint FormatSize;
        public IntPtr FormatPointer;
    }

    [ComImport]
    [Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, so callers can tell
        /// success codes apart from failures.
        /// </summary>
        [PreserveSig]
        int CreateClassEnumerator(
            [In] ref Guid deviceClass,
            [MarshalAs(UnmanagedType.Interface)] out IEnumMoniker enumerator,
            int flags);
    }

    [ComImport]
    [Guid("56A868A9-0AD4-11CE-B03A-0020AF0BA770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphBuilder
    {
        [PreserveSig]
        int AddFilter(
            [MarshalAs(UnmanagedType.Interface)] IBaseFilter filter,
            [MarshalAs(UnmanagedType.LPWStr)] string name);
    }

    [ComImport]
    [Guid("93E5A4E0-2D50-11D2-ABFA-00A0C9C6E38D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICaptureGraphBuilder2
    {
        /// <summary>
        /// Methods are declared in native vtable order, including unused ones, so FindInterface
        /// lands on the correct slot.
        /// </summary>
        [PreserveSig]
        int SetFiltergraph([MarshalAs(UnmanagedType.Interface)] IGraphBuilder graph);
        [PreserveSig]
        int GetFiltergraph(out nint graph);
        [PreserveSig]
        int SetOutputFileName(
            [In] ref Guid type,
            [MarshalAs(UnmanagedType.LPWStr)] string file,
            out nint filter,
            out nint sink);
        [PreserveSig]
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
        /// Declared in native vtable order so GetNumberOfCapabilities and GetStreamCaps map to the
        /// correct slots; only those two are called here.
        /// </summary>
        [PreserveSig]
        int SetFormat(nint mediaType);
        [PreserveSig]
        int GetFormat(out nint mediaType);
        [PreserveSig]
        int GetNumberOfCapabilities(out int count, out int size);
        [PreserveSig]
        int GetStreamCaps(int index, out nint mediaType, nint streamConfigCaps);
    }
}
