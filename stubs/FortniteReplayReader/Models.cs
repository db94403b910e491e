// Stand-in for the FortniteReplayReader models that ParserPoc reads.
namespace FortniteReplayReader.Models;

public enum ContainerType { Chest, AmphoraChest, WinterChest, RareChest, SpriteChest, AmmoBox, FoodBox }

public enum ContainerSearcherResolutionStatus { Unknown, MapChestResolved, Resolved, Unresolved }

public class FortniteReplay
{
    public ReplayInfo Info { get; set; } = new();
    public List<PlayerData>? PlayerData { get; set; }
    public MapData? MapData { get; set; }
    public GameData? GameData { get; set; }
}

public class ReplayInfo
{
    public bool IsLive { get; set; }
    public DateTime Timestamp { get; set; }
    public uint FileVersion { get; set; }
    public uint NetworkVersion { get; set; }
    public int Changelist { get; set; }
    public uint LengthInMs { get; set; }
}

public class PlayerData
{
    public string? Id { get; set; }
    public int? TeamIndex { get; set; }
    public bool IsReplayOwner { get; set; }
}

public class MapData
{
    public List<Container>? Containers { get; set; }
}

public class GameData
{
    public DateTime? UtcTimeStartedMatch { get; set; }
    public string? CurrentPlaylist { get; set; }
    public string? MapInfo { get; set; }
    public bool IsTournamentRound { get; set; }
}

public class Container
{
    public ContainerType Type { get; set; }
    public bool Searched { get; set; }
    public bool Broken { get; set; }
    public PlayerData? SearchedBy { get; set; }
    public bool SearchedBeforeSeen { get; set; }
    public ContainerSearcherResolutionStatus SearcherResolutionStatus { get; set; }
    public int SearchedStateResetTransitions { get; set; }
    public int AlreadySearchedTrueUpdates { get; set; }
    public int AlreadySearchedFalseUpdates { get; set; }
    public int AlreadySearchedStateTransitions { get; set; }
    public int AlreadySearchedTrueToFalseTransitions { get; set; }
    public int AlreadySearchedFalseToTrueTransitions { get; set; }
    public int FalseToTrueTransitionsWithSearcher { get; set; }
    public int FalseToTrueTransitionsWithoutSearcher { get; set; }
    public int SearchAnimationCountIncreasesAfterFirstSearch { get; set; }
    public uint MaxSearchAnimationCount { get; set; }
}
