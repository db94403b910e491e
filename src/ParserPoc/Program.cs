/*
 * Parses the single replay file named on the command line and prints one indented JSON object to
 * standard output, whose "status" field tells the caller what happened. On success it splits the
 * map's containers into opened and broken sets and narrows those to three chest types. From these
 * sets it derives searcher-labeling coverage, search timing, chest state-change signals,
 * per-status and per-type distributions, and searches by the replay owner and teammates. Exit
 * codes pair with the status: 0 for parsed, 2 for bad usage, 3 for incomplete or retryable, and 1
 * for any other failure.
 */
using System.Text.Json;
using FortniteReplayReader;
using FortniteReplayReader.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Unreal.Core.Exceptions;
using Unreal.Core.Models.Enums;

// Exactly one argument naming an existing file is required; this path writes plain text to
// standard error rather than JSON.
if (args.Length != 1 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("Usage: ParserPoc <path-to-replay>");
    return 2;
}

try
{
    // Minimal parse mode is used, and the null logger discards reader logging so standard output
    // carries only the JSON.
    var replay = new ReplayReader(NullLogger.Instance, ParseMode.Minimal).ReadReplay(args[0]);
    // A live replay shares status "incomplete" and exit code 3 with ReplayNotCompletedException
    // below.
    if (replay.Info.IsLive)
    {
        Write("incomplete", "Replay is still live or has no final decryption key.");
        return 3;
    }

    // Missing collections become empty lists, so every later count yields 0 instead of throwing on
    // null.
    var playerData = replay.PlayerData?.ToList() ?? [];
    var mapContainers = replay.MapData?.Containers?.ToList() ?? [];
    // The owner is the first player flagged IsReplayOwner; when none is found, every owner or
    // teammate field below becomes null.
    var owner = playerData.FirstOrDefault(player => player.IsReplayOwner);
    var chestTypes = new[] { ContainerType.Chest, ContainerType.AmphoraChest, ContainerType.WinterChest };

    bool IsChest(Container container) => chestTypes.Contains(container.Type);

    // Returns null rather than 0 when there is no owner, so "no owner" stays distinct from "owner
    // searched nothing"; containers without a searcher never match.
    int? CountByOwner(IEnumerable<Container> source) =>
        owner is null
            ? null
            : source.Count(container => container.SearchedBy?.Id == owner.Id);

    // Teammates share the owner's TeamIndex but not the owner's Id, so the owner's own searches
    // are excluded; null when the owner or its TeamIndex is missing.
    int? CountByTeammates(IEnumerable<Container> source) =>
        owner?.TeamIndex is null
            ? null
            : source.Count(container =>
                container.SearchedBy?.TeamIndex == owner.TeamIndex &&
                container.SearchedBy?.Id != owner.Id);

    // The two sets are disjoint: a searched container that is also broken counts only as broken,
    // and broken does not require Searched.
    var opened = mapContainers.Where(container => container.Searched && !container.Broken).ToList();
    var broken = mapContainers.Where(container => container.Broken).ToList();
    var openedChests = opened.Where(IsChest).ToList();
    var brokenChests = broken.Where(IsChest).ToList();

    // Because opened and broken never overlap, adding their chest counts counts no chest twice.
    var total = openedChests.Count + brokenChests.Count;
    var unlabeled = openedChests.Count(container => container.SearchedBy is null) +
                   brokenChests.Count(container => container.SearchedBy is null);
    var labeled = total - unlabeled;
    // Null when there are no chests, which avoids dividing by zero; for example 7 labeled of 9
    // gives 77.777…, rounded to 77.8.
    var labelCoveragePercent = total == 0 ? (double?)null : Math.Round(labeled * 100.0 / total, 1);

    // Holds the same chests as the two lists above, so searchTiming splits their unlabeled part by
    // whether the chest was searched before it was seen.
    var chests = openedChests.Concat(brokenChests).ToList();
    var unlabeledChests = chests.Where(container => container.SearchedBy is null).ToList();
    var searchTiming = new
    {
        chestCount = chests.Count,
        searchedBeforeSeenCount = chests.Count(container => container.SearchedBeforeSeen),
        unlabeledSearchedBeforeSeenCount = unlabeledChests.Count(container => container.SearchedBeforeSeen),
        unlabeledNotSearchedBeforeSeenCount = unlabeledChests.Count(container => !container.SearchedBeforeSeen)
    };

    // Unlike the chest lists above, this includes chest-type containers that were never searched
    // or broken.
    var chestContainers = mapContainers.Where(IsChest).ToList();
    // Max throws on an empty sequence, hence the 0u guard; the top-level reset count sums
    // SearchedStateResetTransitions, while the per-type entries sum
    // AlreadySearchedTrueToFalseTransitions.
    var chestStateSignals = new
    {
        containerCount = chestContainers.Count,
        searchedStateResetContainerCount = chestContainers.Count(container => container.SearchedStateResetTransitions > 0),
        searchedStateResetTransitionCount = chestContainers.Sum(container => container.SearchedStateResetTransitions),
        alreadySearchedUpdateContainerCount = chestContainers.Count(container => container.AlreadySearchedTrueUpdates > 0 || container.AlreadySearchedFalseUpdates > 0),
        alreadySearchedTrueUpdateCount = chestContainers.Sum(container => container.AlreadySearchedTrueUpdates),
        alreadySearchedFalseUpdateCount = chestContainers.Sum(container => container.AlreadySearchedFalseUpdates),
        alreadySearchedStateTransitionCount = chestContainers.Sum(container => container.AlreadySearchedStateTransitions),
        searchAnimationCountIncreaseContainerCount = chestContainers.Count(container => container.SearchAnimationCountIncreasesAfterFirstSearch > 0),
        searchAnimationCountIncreaseSum = chestContainers.Sum(container => container.SearchAnimationCountIncreasesAfterFirstSearch),
        maxSearchAnimationCount = chestContainers.Count == 0 ? 0u : chestContainers.Max(container => container.MaxSearchAnimationCount),
        transitionsByType = chestTypes
            .Select(type =>
            {
                // Each of the three chest types gets an entry even when its group is empty, giving
                // zero sums.
                var group = chestContainers.Where(container => container.Type == type).ToList();

                // The last field subtracts one from each container's false-to-true count unless it
                // was searched before seen, then clamps at zero: 3 unseen gives 2, 0 unseen gives
                // 0, and 2 seen-searched stays 2.
                return new
                {
                    type = type.ToString(),
                    containerCount = group.Count,
                    searchedStateResetTransitionCount = group.Sum(container => container.AlreadySearchedTrueToFalseTransitions),
                    totalFalseToTrueTransitions = group.Sum(container => container.AlreadySearchedFalseToTrueTransitions),
                    falseToTrueWithKnownSearcher = group.Sum(container => container.FalseToTrueTransitionsWithSearcher),
                    falseToTrueWithoutKnownSearcher = group.Sum(container => container.FalseToTrueTransitionsWithoutSearcher),
                    falseToTrueAfterSearchedBeforeSeen = group.Sum(container => Math.Max(
                        0,
                        container.AlreadySearchedFalseToTrueTransitions - (container.SearchedBeforeSeen ? 0 : 1)))
                };
            })
            .ToArray()
    };

    // Unlabeled chests whose status is Unknown, MapChestResolved or Resolved appear in no entry,
    // so the entries' totals can sum to less than unlabeledCount.
    var containerStatusDistribution = Enum.GetValues<ContainerSearcherResolutionStatus>()
        .Where(status => status is not (ContainerSearcherResolutionStatus.Unknown or ContainerSearcherResolutionStatus.MapChestResolved or ContainerSearcherResolutionStatus.Resolved))
        .Select(status =>
        {
            // The combined chest sequence is rebuilt for each status value.
            var matches = openedChests.Concat(brokenChests)
                .Where(container => container.SearchedBy is null && container.SearcherResolutionStatus == status)
                .ToList();

            return new
            {
                status = status.ToString(),
                totalCount = matches.Count,
                searchedBeforeSeenCount = matches.Count(container => container.SearchedBeforeSeen),
                notSearchedBeforeSeenCount = matches.Count(container => !container.SearchedBeforeSeen)
            };
        })
        .ToArray();

    // There is one entry per ContainerType value, including types with no containers. The owner
    // and teammate fields repeat the null conditions of the local functions, with a type filter
    // added.
    var containerTypeDistribution = Enum.GetValues<ContainerType>()
        .Select(type => new
        {
            type = type.ToString(),
            openCount = opened.Count(container => container.Type == type),
            brokenCount = broken.Count(container => container.Type == type),
            openedByOwnerCount = owner is null
                ? (int?)null
                : opened.Count(container => container.Type == type && container.SearchedBy?.Id == owner.Id),
            brokenByOwnerCount = owner is null
                ? (int?)null
                : broken.Count(container => container.Type == type && container.SearchedBy?.Id == owner.Id),
            openedByTeammateCount = owner?.TeamIndex is null
                ? (int?)null
                : opened.Count(container =>
                    container.Type == type &&
                    container.SearchedBy?.TeamIndex == owner.TeamIndex &&
                    container.SearchedBy?.Id != owner.Id),
            brokenByTeammateCount = owner?.TeamIndex is null
                ? (int?)null
                : broken.Count(container =>
                    container.Type == type &&
                    container.SearchedBy?.TeamIndex == owner.TeamIndex &&
                    container.SearchedBy?.Id != owner.Id),
            openedWithoutSearcherCount = opened.Count(container => container.Type == type && container.SearchedBy is null),
            brokenWithoutSearcherCount = broken.Count(container => container.Type == type && container.SearchedBy is null)
        })
        .ToArray();

    // The decryption key source comes from the REPLAY_SOURCE_TYPE variable, or "unspecified". A
    // DateTime.MinValue timestamp becomes null, and the length is converted from milliseconds to
    // seconds at two decimals, so 754321 gives 754.32. The unique searcher count takes distinct
    // Ids over labeled opened or broken containers.
    var output = new
    {
        status = "parsed",
        decryptionKeySource = Environment.GetEnvironmentVariable("REPLAY_SOURCE_TYPE") ?? "unspecified",
        recordedAt = replay.Info.Timestamp == DateTime.MinValue ? (DateTime?)null : replay.Info.Timestamp,
        fileVersion = replay.Info.FileVersion.ToString(),
        networkVersion = replay.Info.NetworkVersion,
        changelist = replay.Info.Changelist,
        lengthInSeconds = Math.Round(replay.Info.LengthInMs / 1000.0, 2),
        matchStartedAt = replay.GameData?.UtcTimeStartedMatch,
        playlist = replay.GameData?.CurrentPlaylist,
        mapInfo = replay.GameData?.MapInfo,
        tournamentRound = replay.GameData?.IsTournamentRound,
        playerDataCount = playerData.Count,
        replayOwnerFound = owner is not null,
        mapContainerCount = mapContainers.Count,
        openedContainerCount = opened.Count,
        brokenContainerCount = broken.Count,
        openedChestCount = openedChests.Count,
        brokenChestCount = brokenChests.Count,
        openedWithoutSearcherCount = opened.Count(container => container.SearchedBy is null),
        brokenWithoutSearcherCount = broken.Count(container => container.SearchedBy is null),
        openedChestWithoutSearcherCount = openedChests.Count(container => container.SearchedBy is null),
        brokenChestWithoutSearcherCount = brokenChests.Count(container => container.SearchedBy is null),
        searcherLabeling = new
        {
            chestCount = total,
            labeledCount = labeled,
            unlabeledCount = unlabeled,
            labelCoveragePercent,
            unlabeledByStatus = containerStatusDistribution,
            searchTiming
        },
        chestStateSignals,
        uniqueSearcherCount = opened
            .Concat(broken)
            .Where(container => container.SearchedBy is not null)
            .Select(container => container.SearchedBy.Id)
            .Distinct()
            .Count(),
        ownerSearches = owner is null
            ? null
            : new
            {
                openedChestCount = CountByOwner(openedChests),
                brokenChestCount = CountByOwner(brokenChests),
                openedOtherContainerCount = CountByOwner(opened.Where(container => !IsChest(container))),
                brokenOtherContainerCount = CountByOwner(broken.Where(container => !IsChest(container)))
            },
        teammateSearches = owner?.TeamIndex is null
            ? null
            : new
            {
                openedChestCount = CountByTeammates(openedChests),
                brokenChestCount = CountByTeammates(brokenChests),
                openedOtherContainerCount = CountByTeammates(opened.Where(container => !IsChest(container))),
                brokenOtherContainerCount = CountByTeammates(broken.Where(container => !IsChest(container)))
            },
        containerTypeDistribution
    };

    // No naming policy is set, so the JSON keys keep the anonymous-type property names exactly as
    // written.
    Console.WriteLine(JsonSerializer.Serialize(output, new JsonSerializerOptions { WriteIndented = true }));
    return 0;
}
catch (ReplayNotCompletedException)
{
    // This catch and the IOException catch must stay ahead of the general Exception catch, which
    // would otherwise take them.
    Write("incomplete", "Replay is not complete yet.");
    return 3;
}
catch (IOException)
{
    // Read failures surfacing as IOException are reported as "retryable" and share exit code 3
    // with incomplete replays.
    Write("retryable", "Replay file is not readable yet.");
    return 3;
}
catch (Exception exception)
{
    // Only the exception's type name is emitted, not its message or stack.
    Write("error", exception.GetType().Name);
    return 1;
}

// Writes the same indented {status, diagnostic} JSON shape for every failure after argument
// checking; as a static local function it can be called from earlier statements.
static void Write(string status, string diagnostic) => Console.WriteLine(JsonSerializer.Serialize(new { status, diagnostic }, new JsonSerializerOptions { WriteIndented = true }));
