namespace OblaVo.Desktop.Services;

/// <summary>Estado da câmera virtual.</summary>
public sealed record OblaVoVirtualCameraStatus(
    OblaVoVirtualCameraAvailability Availability,
    string DeviceName,
    string Message,
    string Instruction,
    string FrameBusDirectory,
    bool IsOblaVoVirtualCameraInstalled,
    IReadOnlyList<string> CompatibleVirtualCameras);
