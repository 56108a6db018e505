using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaVo.Core.Settings;

/// <summary>
/// The one settings file (OblaVoPaths.SettingsPath): Version and the sections below, plus the flat
/// root keys the desktop keeps there (CloudEmail, CloudActivationCode, NetworkCameraAdapter, ...).
/// Keys this class does not name are kept in <see cref="Extra"/> and written back unchanged.
/// </summary>
public sealed class ApplicationSettings
{
    public int Version { get; set; } = 1;

    public CaptureSettings Capture { get; set; } = new();

    public RecordingSettings Recording { get; set; } = new();

    public StorageSettings Storage { get; set; } = new();

    public CloudSettings Cloud { get; set; } = new();

    public string? CloudEmail { get; set; }

    public string? CloudActivationCode { get; set; }

    public string? NetworkCameraAdapter { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public sealed class CaptureSettings
    {
        public int Width { get; set; } = 1920;

        public int Height { get; set; } = 1080;

        public int FramesPerSecond { get; set; } = 30;
    }

    public sealed class RecordingSettings
    {
        public int ConstantRateFactor { get; set; } = 23;

        public int SegmentMinutes { get; set; } = 30;
    }

    public sealed class StorageSettings
    {
        public int DatabaseBackupRetentionDays { get; set; } = 30;

        public string? MediaRootOverride { get; set; }
    }

    public sealed class CloudSettings
    {
        public bool AutomaticUploadEnabled { get; set; }

        public bool AutomaticDeletionEnabled { get; set; }

        public int DeleteAfterSuccessfulUploadHours { get; set; } = 24;

        public Uri? ApiEndpoint { get; set; }
    }
}
