using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaVo.Capture.Contracts;

public static class CaptureProtocol
{
    public const int Version = 1;

    public const string DefaultPipeName = "oblavo.capture.v1";

    public const int MaximumCommandCharacters = 65536;

    public static JsonSerializerOptions JsonOptions { get; } = CreateJsonOptions();

    public static CaptureCommand DeserializeCommand(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        if (json.Length > MaximumCommandCharacters)
        {
            throw new JsonException($"Command exceeds the {MaximumCommandCharacters}-character limit.");
        }

        return JsonSerializer.Deserialize<CaptureCommand>(json, JsonOptions)
            ?? throw new JsonException("The command payload is empty.");
    }

    public static string SerializeCommand(CaptureCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        return JsonSerializer.Serialize(command, JsonOptions);
    }

    public static CaptureEvent DeserializeEvent(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        return JsonSerializer.Deserialize<CaptureEvent>(json, JsonOptions)
            ?? throw new JsonException("The event payload is empty.");
    }

    public static string SerializeEvent(CaptureEvent captureEvent)
    {
        ArgumentNullException.ThrowIfNull(captureEvent);
        return JsonSerializer.Serialize(captureEvent, JsonOptions);
    }

    private static JsonSerializerOptions CreateJsonOptions() =>
        new(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = false,
            WriteIndented = false,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) }
        };
}
