using System.Runtime.InteropServices;

namespace OblaVo.CaptureHost;

/// <summary>
/// DirectShow filter interface; the probes use it only by its IID, for casts and as a marshalled
/// argument, so no methods are declared.
/// </summary>
[ComImport]
[Guid("56A86895-0AD4-11CE-B03A-0020AF0BA770")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IBaseFilter
{
}
