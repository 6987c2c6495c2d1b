using DeepL.NativeMessagingHost.Common;
using Newtonsoft.Json;

namespace DeepL.NativeMessagingHost.App;

/// <summary>
/// Wraps a message going to the app; its meta data is read from the extension JSON on first use.
/// </summary>
internal sealed record AppMessage(string Message)
{
    private BrExtMessageMeta? metaInfo;

    public bool IsForceAppStart => DetermineIsForceAppStart();

    private bool DetermineIsForceAppStart()
    {
        // All messages originate from browser extension - hence its meta data may be used
        metaInfo ??= DetermineMetaData();
        return metaInfo.ForceAppStart;
    }

    private BrExtMessageMeta DetermineMetaData() => JsonConvert.DeserializeObject<BrExtMessage>(Message)?.Meta ?? new BrExtMessageMeta();
}
