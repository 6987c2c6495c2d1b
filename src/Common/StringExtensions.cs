using Newtonsoft.Json;

namespace DeepL.NativeMessagingHost.Common;

public static class StringExtensions
{
    /// <summary>
    /// A message that is a JSON string literal (an extension that posts its serialized object as a
    /// string) becomes the text inside it; any other message comes back unchanged.
    /// </summary>
    public static string Unescape(this string message)
    {
        if (!message.TrimStart().StartsWith('"'))
        {
            return message;
        }
        try
        {
            return JsonConvert.DeserializeObject<string>(message) ?? message;
        }
        catch (JsonException)
        {
            return message;
        }
    }
}
