// Stand-in for the desktop app: serves the host's pipe one client at a time and answers each line
// with one reply line. It may share the host's stdin and stdout, so it reads no stdin and writes
// only to stderr.
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

// Started with --message=<file name>: the file in the temp folder holds a message to answer.
string? pending = args.Where(arg => arg.StartsWith("--message=")).Select(arg =>
    File.ReadAllText(Path.Combine(Path.GetTempPath(), arg["--message=".Length..]))).FirstOrDefault();

while (true)
{
    using NamedPipeServerStream pipe = new("DeepL-Windows-NmHost", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    pipe.WaitForConnection();
    using StreamReader reader = new(pipe);
    using StreamWriter writer = new(pipe) { AutoFlush = true };
    try
    {
        if (pending != null)
        {
            Answer(pending, writer);
            pending = null;
        }
        while (reader.ReadLine() is string line)
        {
            if (line.Length > 0)
            {
                Answer(line, writer);
            }
        }
    }
    catch (IOException e)
    {
        Console.Error.WriteLine($"App stand-in: the host left: {e.Message}");
    }
}

static void Answer(string message, StreamWriter writer)
{
    try
    {
        JsonNode? request = JsonNode.Parse(message);
        writer.WriteLine(new JsonObject
        {
            ["responseToMessageId"] = request?["meta"]?["messageId"]?.DeepClone(),
            ["action"] = request?["action"]?.DeepClone(),
            ["payload"] = request?["payload"]?.DeepClone(),
        }.ToJsonString());
    }
    catch (JsonException e)
    {
        Console.Error.WriteLine($"App stand-in: not a JSON message: {e.Message}");
    }
}
