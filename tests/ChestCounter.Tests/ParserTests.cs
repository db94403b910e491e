/*
 * Runs the parser executable directly. The first test parses the sample replay and checks the JSON
 * summary it prints: the status, the opened and broken chest counts for the owner and teammates,
 * the counts without a searcher, and one row for each container type in enum order. The second
 * test checks that a missing argument gives exit code 2 with usage text, and that a live replay
 * gives exit code 3 with status "incomplete".
 */
using System.Text.Json.Nodes;

namespace ChestCounter.Tests;

public class ParserTests
{
    [Fact]
    public void SummarizesSampleReplay()
    {
        var (code, output, _) = Built.Run(Built.Start(Built.Parser, Built.Sample));
        Assert.Equal(0, code);
        var summary = JsonNode.Parse(output)!;
        Assert.Equal("parsed", (string?)summary["status"]);
        Assert.Equal("2/1/1/1", $"{summary["ownerSearches"]!["openedChestCount"]}/{summary["ownerSearches"]!["brokenChestCount"]}/{summary["teammateSearches"]!["openedChestCount"]}/{summary["teammateSearches"]!["brokenChestCount"]}");
        Assert.Equal("1/1", $"{summary["openedChestWithoutSearcherCount"]}/{summary["brokenChestWithoutSearcherCount"]}");
        // Each type row is flattened to its field values joined by "/" in output order, so the
        // order of the fields in the parser's output is part of what is checked.
        var types = summary["containerTypeDistribution"]!.AsArray().Select(row => string.Join("/", row!.AsObject().Select(field => field.Value)));
        Assert.Equal(["Chest/5/3/2/1/1/1/1/1", "AmphoraChest/0/0/0/0/0/0/0/0", "WinterChest/0/0/0/0/0/0/0/0", "RareChest/1/0/0/0/1/0/0/0",
            "SpriteChest/0/0/0/0/0/0/0/0", "AmmoBox/1/0/1/0/0/0/0/0", "FoodBox/0/0/0/0/0/0/0/0"], types);
    }

    [Fact]
    public void RejectsUsageAndLiveReplay()
    {
        var usage = Built.Run(Built.Start(Built.Parser));
        Assert.Equal(2, usage.Code);
        Assert.Contains("Usage: ParserPoc", usage.Err);

        var live = Path.GetTempFileName();
        // The replay is written as JSON because the replay reader that the parser uses reads JSON
        // of the model classes; here only info.isLive is set.
        File.WriteAllText(live, """{ "info": { "isLive": true } }""");
        var (code, output, _) = Built.Run(Built.Start(Built.Parser, live));
        Assert.Equal(3, code);
        Assert.Equal("incomplete", (string?)JsonNode.Parse(output)!["status"]);
    }
}
