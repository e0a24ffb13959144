/*
 * Checks the room-size plug-in against the stub loader, game and engine. The constructor resets
 * the config file, player count, dungeon layer, biome instance and used encounters, and captures
 * the console. Each test then loads the plug-in with its own config text, calls the game's pick
 * forty times and asserts whether every pick was the piece named large. The tests share one config
 * path and static game state, so they rely on xUnit running the tests of one class one after
 * another.
 */
using System;
using System.IO;
using System.Linq;
using COTLMultiplayerRoomSizeScaling;
using HarmonyLib;
using MMBiomeGeneration;
using MMRoomGeneration;
using UnityEngine;
using Xunit;

public sealed class RoomSizeScalingPluginTests : IDisposable
{
    /// <summary>
    /// Must match the path the stub base class builds from the plug-in's GUID, or a written config
    /// is never read.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/com.cotlmp.roomsizescaling.cfg";
    // Every roll tries the swap, and each swap is logged.
    private const string AlwaysSwap = "[General]\nKeepVanillaChance = 0\nBiasStrength = 1\n[Debug]\nDebugLogging = true\n";
    /// <summary>
    /// Receives everything written to the console, including the stub logger's lines, so tests can
    /// search the log.
    /// </summary>
    private readonly StringWriter _output = new StringWriter();
    private RoomSizeScalingPlugin _plugin;

    public RoomSizeScalingPluginTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // With no file, every Bind falls back to its default and appends it, which the
        // default-settings test reads back.
        File.Delete(ConfigPath);
        PlayerFarming.playersCount = 1;
        GameManager.DungeonUseAllLayers = false;
        GameManager.CurrentDungeonLayer = 1;
        BiomeGenerator.Instance = null;
        BiomeGenerator.UsedEncounters.Clear();
        Console.SetOut(_output);
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(_plugin);
    }

    private void Load(string config)
    {
        // A null config leaves the deleted file absent, so all settings take their defaults.
        if (config != null)
            File.WriteAllText(ConfigPath, config);
        _plugin = new GameObject().AddComponent<RoomSizeScalingPlugin>();
    }

    private static IslandPiece Piece(string name, params float[] coordinates)
    {
        IslandPiece piece = new IslandPiece { Name = name, Collider = new PolygonCollider2D() };
        // Coordinates are read as x, y pairs; an odd trailing number is dropped by the integer
        // division.
        piece.Collider.points = Enumerable.Range(0, coordinates.Length / 2).Select(i => new Vector2(coordinates[2 * i], coordinates[2 * i + 1])).ToArray();
        // The encounter is on all four layers and its path is not among the cleared used
        // encounters, so layer and reuse never block the piece here.
        piece.Encounters.ObjectList.Add(new IslandPiece.GameObjectAndProbability { GameObjectPath = name, LayerOne = true, LayerTwo = true, LayerThree = true, LayerFour = true });
        return piece;
    }

    private static IslandPiece Square(string name, float width, float height)
    {
        return Piece(name, 0f, 0f, width, 0f, width, height, 0f, height);
    }

    // The game's pick is random, so forty rooms show both pieces unless the swap always happens.
    private static bool AlwaysLarge(params IslandPiece[] pieces)
    {
        GenerateRoom room = new GenerateRoom();
        // With no pieces given, the areas are 4 and 16, the numbers the debug-log test expects.
        room.StartPieces.AddRange(pieces.Length > 0 ? pieces : new[] { Square("small", 2f, 2f), Square("large", 4f, 4f) });
        // Without the patch, each of 40 uniform picks lands on large with chance 1/2 for two
        // pieces, so all forty by chance is about one in a trillion.
        return Enumerable.Range(0, 40).All(i => room.GetRandomEncounterIsland().Name == "large");
    }

    [Fact]
    public void LoadWritesDefaultSettingsAndPatchesThePick()
    {
        Load(null);

        string[] settings = File.ReadAllLines(ConfigPath).Where(line => line != "" && !line.StartsWith("#")).ToArray();
        // Comments and blank lines are dropped, leaving keys in the order the plug-in binds them;
        // bools print as True and False.
        Assert.Equal("[General]|Enabled = True|BiasStrength = 0.7|KeepVanillaChance = 0.35|MinAreaGainPct = 0.15|[Multiplayer]|BiasStrength3P = 0.85|KeepVanillaChance3P = 0.25|BiasStrength4P = 0.9|KeepVanillaChance4P = 0.12|[Debug]|DebugLogging = False", string.Join("|", settings));
        Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(GenerateRoom), "GetRandomEncounterIsland"));
        // Exactly one postfix must exist on the pick, and its owner must be the plug-in's GUID.
        Assert.Equal(RoomSizeScalingPlugin.PluginGuid, Assert.Single(patches.Postfixes).owner);
        Assert.Contains("v0.2.0-8P loaded.", _output.ToString());
    }

    [Fact]
    public void UpSizeReturnsTheLargestAvailablePiece()
    {
        Load(AlwaysSwap);

        Assert.True(AlwaysLarge(Square("small", 2f, 2f), Square("medium", 3f, 3f), Square("large", 4f, 4f)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DebugLoggingLogsEachSwap(bool debugLogging)
    {
        // bool.ToString gives True or False, which the stub's Convert.ChangeType parses
        // case-insensitively.
        Load(AlwaysSwap.Replace("DebugLogging = true", "DebugLogging = " + debugLogging));

        Assert.True(AlwaysLarge());
        // The expected line carries keep 0 and bias 1 from the always-swap config and areas 4 and
        // 16 from the default pieces.
        Assert.Equal(debugLogging, _output.ToString().Contains("[RoomSizeScale] Up-sized generated room piece area 4.00 -> 16.00 (players=1, keep=0.00, bias=1.00)"));
    }

    [Fact]
    public void UnloadBringsBackTheGamesPick()
    {
        Load(AlwaysSwap);
        // Destroying before any pick shows that OnDestroy removes the patch; Dispose then destroys
        // the plug-in a second time.
        UnityEngine.Object.Destroy(_plugin);

        Assert.False(AlwaysLarge());
    }

    /// <summary>
    /// Counts 0 and 2 must use the General values and 8 the 4P values, so the groups cover every
    /// count.
    /// </summary>
    [Theory]
    [InlineData(0, "")]
    [InlineData(2, "")]
    [InlineData(3, "3P")]
    [InlineData(4, "4P")]
    [InlineData(8, "4P")]
    public void PlayerCountPicksItsGroupOfValues(int players, string group)
    {
        // Only the expected group always swaps; the other two never do.
        Load(string.Format("[General]\nBiasStrength = 1\nKeepVanillaChance = {0}\n[Multiplayer]\nBiasStrength3P = 1\nKeepVanillaChance3P = {1}\nBiasStrength4P = 1\nKeepVanillaChance4P = {2}\n", group == "" ? 0 : 1, group == "3P" ? 0 : 1, group == "4P" ? 0 : 1));
        // Set after loading, so the count is read when rooms are picked, not when the plug-in
        // loads.
        PlayerFarming.playersCount = players;

        Assert.True(AlwaysLarge());
    }

    [Theory]
    [InlineData("Enabled = false", null, false)]
    [InlineData("", "Rooms/Fixed", false)]
    [InlineData("", "", true)]
    public void DisabledOrFixedRoomKeepsTheGamesPick(string setting, string currentRoomPath, bool swaps)
    {
        // Inserting before [Debug] puts the setting into the [General] section; an empty setting
        // only adds a blank line.
        Load(AlwaysSwap.Replace("[Debug]", setting + "\n[Debug]"));
        // A current room with a non-empty path must keep the game's pick, while an empty path
        // still allows the swap.
        BiomeGenerator.Instance = currentRoomPath == null ? null : new BiomeGenerator { CurrentRoom = new BiomeRoom { GameObjectPath = currentRoomPath } };

        Assert.Equal(swaps, AlwaysLarge());
    }

    [Theory]
    [InlineData(11f, false)]
    [InlineData(12f, true)]
    public void SwapNeedsTheMinimumAreaGain(float largeHeight, bool swaps)
    {
        // The small piece has area 100: a height of 11 gives 110, a 10% gain below 15%, and 12
        // gives 120, a 20% gain.
        Load(AlwaysSwap.Replace("[Debug]", "MinAreaGainPct = 0.15\n[Debug]"));

        Assert.Equal(swaps, AlwaysLarge(Square("small", 10f, 10f), Square("large", 10f, largeHeight)));
    }

    /// <summary>
    /// A piece counts only when its encounter is on the current layer, or all layers are in use,
    /// and its path is not already used, except in the cases the data lists as swapping.
    /// </summary>
    [Theory]
    [InlineData(1, 1, false, "large", null, true)]
    [InlineData(2, 2, false, "large", null, true)]
    [InlineData(3, 3, false, "large", null, true)]
    [InlineData(4, 4, false, "large", null, true)]
    [InlineData(1, 2, false, "large", null, false)]
    [InlineData(1, 2, true, "large", null, true)]
    [InlineData(1, 1, false, "large", "large", false)]
    [InlineData(1, 1, false, "", "", true)]
    [InlineData(5, 1, false, "large", "large", true)]
    [InlineData(1, 2, false, "large", "small", true)]
    public void CandidatesNeedAnUnusedEncounterOnTheLayer(int layer, int encounterLayer, bool useAllLayers, string encounterPath, string usedPath, bool swaps)
    {
        Load(AlwaysSwap);
        GameManager.CurrentDungeonLayer = layer;
        GameManager.DungeonUseAllLayers = useAllLayers;
        if (usedPath != null)
            BiomeGenerator.UsedEncounters.Add(usedPath);
        IslandPiece large = Square("large", 4f, 4f);
        large.Encounters.ObjectList[0] = new IslandPiece.GameObjectAndProbability { GameObjectPath = encounterPath, LayerOne = encounterLayer == 1, LayerTwo = encounterLayer == 2, LayerThree = encounterLayer == 3, LayerFour = encounterLayer == 4 };

        Assert.Equal(swaps, AlwaysLarge(Square("small", 2f, 2f), large));
    }

    /// <summary>
    /// The two triangles have shoelace area 6 in either winding; two points and three collinear
    /// points enclose nothing, so their bounds of 3 by 2 and 4 by 2 give 6 and 8.
    /// </summary>
    [Theory]
    [InlineData("6.00", 0f, 0f, 4f, 0f, 0f, 3f)]
    [InlineData("6.00", 0f, 0f, 0f, 3f, 4f, 0f)]
    [InlineData("6.00", 0f, 0f, 3f, 2f)]
    [InlineData("8.00", 0f, 0f, 2f, 1f, 4f, 2f)]
    public void AreaIsTheShoelaceAreaOrElseTheBounds(string area, params float[] coordinates)
    {
        // A zero minimum gain lets any larger area swap, so only the logged area is under test.
        Load(AlwaysSwap.Replace("[Debug]", "MinAreaGainPct = 0\n[Debug]"));

        Assert.True(AlwaysLarge(Square("small", 1f, 1f), Piece("large", coordinates)));
        // The trailing space keeps a longer number that merely starts with the expected one from
        // matching.
        Assert.Contains("area 1.00 -> " + area + " ", _output.ToString());
    }
}
