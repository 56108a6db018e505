using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Enumerador Windows apenas com dispositivos de vídeo/captura físicos. Virtuais e IO filters
/// são filtrados antes de qualquer abertura de câmera, mantendo preview opt-in e seguro.
/// </summary>
internal interface IVideoDeviceEnumerator
{
    IReadOnlyList<CaptureDeviceOption> EnumerateUsbVideoDevices(CancellationToken cancellationToken);

    /// <summary>
    /// The default implementations chain together, so a class that only implements the USB method
    /// answers all three video queries with the USB-only list.
    /// </summary>
    IReadOnlyList<CaptureDeviceOption> EnumerateVideoDevices(CancellationToken cancellationToken)
        => EnumerateUsbVideoDevices(cancellationToken);

    IReadOnlyList<CaptureDeviceOption> EnumerateRecordingDevices(CancellationToken cancellationToken)
        => EnumerateVideoDevices(cancellationToken);

    /// <summary>
    /// Implementations that do not override this method report no audio inputs.
    /// </summary>
    IReadOnlyList<AudioDeviceOption> EnumerateAudioDevices(CancellationToken cancellationToken)
        => Array.Empty<AudioDeviceOption>();
}
