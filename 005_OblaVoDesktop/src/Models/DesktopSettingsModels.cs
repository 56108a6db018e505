/*
 * Holds the desktop application's editable settings as one mutable object. It sets defaults for
 * capture, recording, cloud, update, report, dictation and network-camera options, and adds legacy
 * fields and per-device camera image presets. Every collection property starts empty rather than
 * null. The second class pairs an identifying source key, id and name with camera enhancement
 * settings and a UTC save time.
 */
using System.Collections.Generic;

namespace OblaVo.Desktop.Models;

public sealed class DesktopSettingsUiModel
{
    public string CaptureDeviceId { get; set; } = string.Empty;
    public string Resolution { get; set; } = "Automático";
    /// <summary>
    /// Frame rates are stored as text, such as "24". Nothing here parses them or checks their
    /// range.
    /// </summary>
    public string FramesPerSecond { get; set; } = "24";
    public string PreviewFramesPerSecond { get; set; } = "24";
    public string PixelFormat { get; set; } = "Automático";
    public string RecordingQualityProfile { get; set; } = "Baixo";
    /// <summary>
    /// Nullable, so a choice that was never made stays separate from an explicit yes or no.
    /// AudioDeviceId meanwhile defaults to "none".
    /// </summary>
    public bool? AudioDeviceChosen { get; set; }
    public string AudioDeviceId { get; set; } = "none";
    public bool KeepCaptureOnTop { get; set; }
    /// <summary>
    /// The crop values all default to zero. Nothing here checks that they fit inside the captured
    /// frame.
    /// </summary>
    public int CropX { get; set; }
    public int CropY { get; set; }
    public int CropWidth { get; set; }
    public int CropHeight { get; set; }
    public bool AutomaticUpload { get; set; }
    public bool AutomaticDelete { get; set; }
    public bool OverwriteOldCloudVideosWhenFull { get; set; }
    public bool LiveStreaming { get; set; }
    public bool NetworkCameraManterConectado { get; set; }
    public string ProceduresFolder { get; set; } = string.Empty;
    public string LegacyProceduresFolder { get; set; } = string.Empty;
    public string ProfessionalName { get; set; } = string.Empty;
    public string ProfessionalRegistryType { get; set; } = "CRM";
    /// <summary>
    /// Starts as an empty dictionary with the default ordinal key comparer, so keys that differ
    /// only in case are stored as separate entries.
    /// </summary>
    public Dictionary<string, List<string>> FieldSuggestions { get; set; } = new();
    public string CloudEmail { get; set; } = string.Empty;
    public string CloudActivationCode { get; set; } = string.Empty;
    public int TrialLocalRecordingHours { get; set; } = 10;
    public int TrialCloudRecordingHours { get; set; } = 10;
    public bool AutoUpdateEnabled { get; set; } = true;
    public bool AutoUpdateKeepData { get; set; } = true;
    public string LiveOutputParameters { get; set; } = string.Empty;
    public string NetworkCameraUrl { get; set; } = string.Empty;
    public string NetworkCameraCaptureUrl { get; set; } = string.Empty;
    public string NetworkCameraModel { get; set; } = string.Empty;
    public string NetworkCameraAdapter { get; set; } = string.Empty;
    public string HeaderImagePath { get; set; } = string.Empty;
    public string FooterImagePath { get; set; } = string.Empty;
    public string ReportTitle { get; set; } = "OBLAVO - DOCUMENTO DO PROCEDIMENTO";
    public string ReportStyle { get; set; } = "clinico";
    public string ReportEspecialidade { get; set; } = string.Empty;
    public int ReportImagesPerPage { get; set; }
    public string DictationMicrophoneId { get; set; } = string.Empty;
    public int DictationSeconds { get; set; } = 8;
    public string ProcedureNames { get; set; } = string.Empty;
    public List<ReportRowSettings> ReportRows { get; set; } = new();
    public bool ReactionCameraAutoEnhancementEnabled { get; set; }
    /// <summary>
    /// A separate flag records whether the preference was decided, because the bool above cannot
    /// tell an explicit off from its default false.
    /// </summary>
    public bool ReactionCameraAutoEnhancementPreferenceDecided { get; set; }
    public List<VideoEditorCameraEnhancementPresetSettings> ReactionCameraEnhancementPresets { get; set; } = new();
    public bool LegacyRestartRecorder { get; set; }
    public string LegacyRecorderType { get; set; } = string.Empty;
    public string LegacyIpList { get; set; } = string.Empty;
    public string LegacyPrimaryUrl { get; set; } = string.Empty;
    public string LegacySecondaryUrl { get; set; } = string.Empty;
    public string LegacyFfmpegParameters { get; set; } = string.Empty;
    public string LegacyLiveParameters { get; set; } = string.Empty;
    /// <summary>
    /// This is a list, so nothing here stops two presets from sharing the same DeviceKey.
    /// </summary>
    public List<CameraImagePresetSettings> CameraImagePresets { get; set; } = new();
}

public sealed class VideoEditorCameraEnhancementPresetSettings
{
    public string SourceKey { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    /// <summary>
    /// A new preset starts from VideoEditorCameraEnhancementSettings.Disabled.
    /// </summary>
    public VideoEditorCameraEnhancementSettings Enhancement { get; set; } = VideoEditorCameraEnhancementSettings.Disabled;
    /// <summary>
    /// Set to the construction time in UTC, so a preset built without an explicit value records
    /// when it was created.
    /// </summary>
    public DateTimeOffset SavedUtc { get; set; } = DateTimeOffset.UtcNow;
}
