/*
 * JSON shapes of the messages exchanged with the browser extension, mapped by Newtonsoft.Json to
 * camelCase keys. Fields missing from the JSON keep their defaults: empty strings, false, zero,
 * and an empty meta or payload.
 */
using Newtonsoft.Json;

namespace DeepL.NativeMessagingHost.Common;

internal sealed class BrExtMessageMeta
{
    [JsonProperty("messageId")]
    public string MessageId { get; set; } = string.Empty;

    [JsonProperty("browser")]
    public string Browser { get; set; } = string.Empty;

    [JsonProperty("appVersion")]
    public string AppVersion { get; set; } = string.Empty;

    [JsonProperty("source")]
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// Read through AppMessage.IsForceAppStart; when it is true and no app process is found,
    /// AppMessageSender starts the app with the message.
    /// </summary>
    [JsonProperty("forceAppStart")]
    public bool ForceAppStart { get; set; }
}

internal sealed class BrExtMessage
{
    [JsonProperty("timestamp")]
    public long Timestamp { get; set; }

    /// <summary>
    /// The default instance means a message without a meta object counts as not forcing an app
    /// start.
    /// </summary>
    [JsonProperty("meta")]
    public BrExtMessageMeta Meta { get; set; } = new BrExtMessageMeta();

    [JsonProperty("action")]
    public string Action { get; set; } = string.Empty;

    /// <summary>
    /// Keeps the payload's values as untyped objects, so the payload has no fixed shape.
    /// </summary>
    [JsonProperty("payload")]
    public IDictionary<string, object?> Payload { get; set; } = new Dictionary<string, object?>();

    [JsonProperty("responseToMessageId")]
    public string ResponseToMessageId { get; set; } = string.Empty;
}
