using System.Text.Json;

namespace RC.Shared.Protocol;

/// <summary>
/// Wraps arbitrary control data for DataChannel transport between Agent and Viewer.
/// </summary>
public record DataChannelEnvelope(MessageType Type, string Payload)
{
    public static DataChannelEnvelope Wrap<T>(MessageType type, T payload) =>
        new(type, JsonSerializer.Serialize(payload));

    /// <summary>
    /// Yields null when Payload is the JSON literal null, and throws JsonException when Payload is
    /// not valid JSON.
    /// </summary>
    public T? Unwrap<T>() => JsonSerializer.Deserialize<T>(Payload);
}
