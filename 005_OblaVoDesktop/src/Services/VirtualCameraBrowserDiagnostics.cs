namespace OblaVo.Desktop.Services;

public sealed record VirtualCameraBrowserResult(bool Success, string Message, string Guidance);

/// <summary>
/// Stand-in for the browser check of the OblaVo virtual camera: the check needs the virtual camera
/// driver, which is not part of this build, so it never confirms an image.
/// </summary>
public sealed class VirtualCameraBrowserDiagnostics : IVirtualCameraBrowserDiagnostics
{
    public Task<VirtualCameraBrowserResult> VerifyAsync(string frameBusDirectory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new VirtualCameraBrowserResult(
            false,
            "A câmera virtual OblaVo não está instalada neste computador.",
            "Use a tela limpa da transmissão e compartilhe essa janela na reunião."));
    }
}
