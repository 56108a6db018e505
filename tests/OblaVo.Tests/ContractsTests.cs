/*
 * Checks the capture protocol's JSON lines. A command round-trips through SerializeCommand and
 * DeserializeCommand with its startCapture type tag, and an unknown type is refused with a
 * JsonException. Quality preset names are normalized ignoring case, surrounding spaces and
 * accents, and unknown names map to the default.
 */
using System.Text.Json;
using OblaVo.Capture.Contracts;

namespace OblaVo.Tests;

public sealed class ContractsTests
{
    [Fact]
    public void CommandSerializedByTheClientIsReadBackByTheHost()
    {
        var command = new StartCaptureCommand { DeviceName = "OblaVo Test Camera", PreferredWidth = 1280, PreferredHeight = 720 };

        var line = CaptureProtocol.SerializeCommand(command);
        var read = Assert.IsType<StartCaptureCommand>(CaptureProtocol.DeserializeCommand(line));

        Assert.Contains("\"type\":\"startCapture\"", line);
        Assert.Equal(command, read);
    }

    [Fact]
    public void LineWithUnknownTypeIsRefused()
    {
        Assert.ThrowsAny<JsonException>(() => CaptureProtocol.DeserializeCommand("{\"type\":\"formatDisk\",\"commandId\":\"1\"}"));
    }

    [Fact]
    public void AccentedProfileNameIsNormalized()
    {
        Assert.Equal(RecordingQualityPolicy.Medium, RecordingQualityPolicy.Normalize("  MÉDIO "));
        Assert.Equal(RecordingQualityPolicy.Default, RecordingQualityPolicy.Normalize("ultra"));
    }
}
