namespace OblaVo.Desktop.Services;

/// <summary>
/// The editor's webcam and microphone lists, read from the DirectShow enumerator that ffmpeg's
/// dshow input names the devices by.
/// </summary>
internal static class DirectShowMediaDeviceEnumerator
{
    public static IReadOnlyList<VideoEditorLiveSourceOption> EnumerateVideoSources(CancellationToken cancellationToken) =>
        new DirectShowVideoDeviceEnumerator().EnumerateRecordingDevices(cancellationToken)
            .Select(device => new VideoEditorLiveSourceOption(device.Id, device.Name, device.Description))
            .ToArray();

    public static IReadOnlyList<VideoEditorLiveSourceOption> EnumerateAudioSources(CancellationToken cancellationToken) =>
        new DirectShowVideoDeviceEnumerator().EnumerateAudioDevices(cancellationToken)
            .Select(device => new VideoEditorLiveSourceOption(device.Id, device.Name, "Entrada de áudio"))
            .ToArray();
}
