/*
 * Immutable records that carry settings and results for virtual camera sessions and for live
 * reaction recording and preview.
 */
using System;
using System.Buffers.Binary;
using OblaVo.Core;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public sealed record OblaVoVirtualCameraStartRequest(
    string SourceId,
    string SourceName,
    int Width,
    int Height,
    double FramesPerSecond,
    bool ShowPatientData,
    bool ShowOblaVoLogo);

/// <summary>
/// Ties a generated Guid to the request it was started with and to the directory used for its frame
/// bus.
/// </summary>
public sealed record OblaVoVirtualCameraSession(
    Guid Id,
    OblaVoVirtualCameraStartRequest Request,
    string FrameBusDirectory,
    DateTimeOffset StartedAt);

public sealed record OblaVoVirtualCameraFrameResult(
    bool Success,
    bool Published,
    long FrameNumber,
    string Message);

public sealed record VideoEditorLiveSourceOption(
    string Id,
    string Name,
    string Description)
{
    /// <summary>
    /// Returns only Name, so formatting an option as text shows its name instead of the record's
    /// generated member listing.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record VideoEditorLiveReactionStartRequest(
    VideoEditorLiveSourceOption VideoSource,
    VideoEditorLiveSourceOption AudioSource,
    string OutputDirectory,
    string SuggestedFileName,
    VideoEditorCameraEnhancementSettings? Enhancement = null);

public sealed record VideoEditorLiveReactionPreviewStartRequest(
    VideoEditorLiveSourceOption VideoSource,
    VideoEditorCameraEnhancementSettings? Enhancement = null);
