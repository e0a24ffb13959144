// Stand-in for the game: its room generation, biome generator, player count and dungeon layer the plug-in reads.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MMRoomGeneration
{
    public class GenerateRoom
    {
        public List<IslandPiece> StartPieces = new List<IslandPiece>();

        // The game's own pick; never inlined, so the patch is always reached.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IslandPiece GetRandomEncounterIsland()
        {
            return StartPieces[System.Random.Shared.Next(StartPieces.Count)];
        }
    }

    public class IslandPiece
    {
        public string Name;
        public PolygonCollider2D Collider;
        public EncounterList Encounters = new EncounterList();

        public class EncounterList
        {
            public List<GameObjectAndProbability> ObjectList = new List<GameObjectAndProbability>();
        }

        public class GameObjectAndProbability
        {
            public string GameObjectPath;
            public bool LayerOne;
            public bool LayerTwo;
            public bool LayerThree;
            public bool LayerFour;
        }
    }
}

namespace MMBiomeGeneration
{
    public class BiomeGenerator
    {
        public static BiomeGenerator Instance;
        public static HashSet<string> UsedEncounters = new HashSet<string>();
        public BiomeRoom CurrentRoom;

        public static bool EncounterAlreadyUsed(string path)
        {
            return UsedEncounters.Contains(path);
        }
    }

    public class BiomeRoom
    {
        public string GameObjectPath;
    }
}

public static class PlayerFarming
{
    public static int playersCount = 1;
}

public static class GameManager
{
    public static bool DungeonUseAllLayers;
    public static int CurrentDungeonLayer = 1;
}
