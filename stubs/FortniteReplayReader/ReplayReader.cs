// Stand-in for the FortniteReplayReader library, which no registry here serves: it reads a replay written as JSON of the models below.
using System.Text.Json;
using System.Text.Json.Serialization;
using FortniteReplayReader.Models;
using Microsoft.Extensions.Logging;
using Unreal.Core.Exceptions;
using Unreal.Core.Models.Enums;

namespace FortniteReplayReader;

public class ReplayReader(ILogger logger, ParseMode mode)
{
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    public FortniteReplay ReadReplay(string path)
    {
        logger.LogDebug("Reading {Path} ({Mode})", path, mode);
        try { return JsonSerializer.Deserialize<FortniteReplay>(File.ReadAllText(path), Options) ?? throw new ReplayNotCompletedException(); }
        catch (JsonException) { throw new ReplayNotCompletedException(); }
    }
}
