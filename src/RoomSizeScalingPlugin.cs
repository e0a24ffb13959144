/*
 * A BepInEx plugin that hooks the room generator's choice of encounter island and may swap the
 * chosen piece for a larger start piece. Awake binds the configuration entries and applies every
 * Harmony patch in the assembly, and the postfix reads those entries through the static Instance.
 * The postfix rolls against chances set by player count, keeps start pieces that still offer an
 * unused encounter on the current layer, and swaps in the largest one only if it beats the
 * original area by the configured fraction. OnDestroy removes the patches again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MMBiomeGeneration;
using MMRoomGeneration;
using UnityEngine;

namespace COTLMultiplayerRoomSizeScaling
{
    [HarmonyPatch]
    internal static class GenerateRoomGetRandomEncounterIslandPatch
    {
        /// <summary>
        /// Harmony calls this to find the method to patch, which is looked up by its name.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(GenerateRoom), "GetRandomEncounterIsland");
        }

        /// <summary>
        /// Runs after the original method; assigning __result changes the piece the game receives,
        /// and every early return keeps the vanilla choice.
        /// </summary>
        private static void Postfix(GenerateRoom __instance, ref IslandPiece __result)
        {
            RoomSizeScalingPlugin plugin = RoomSizeScalingPlugin.Instance;
            if (plugin == null || !plugin.Enabled.Value || __instance == null || __result == null)
                return;

            // When the current room has a non-empty GameObjectPath, the vanilla piece is kept.
            BiomeRoom currentRoom = (BiomeGenerator.Instance != null) ? BiomeGenerator.Instance.CurrentRoom : null;
            if (currentRoom != null && !string.IsNullOrEmpty(currentRoom.GameObjectPath))
                return;

            List<IslandPiece> source = __instance.StartPieces;
            if (source == null || source.Count == 0)
                return;

            // A player count below 1 is treated as 1; one or two players use the General values,
            // three use the 3P values, and four or more use the 4P values.
            int playerCount = Mathf.Max(1, PlayerFarming.playersCount);
            float keepVanillaChance = plugin.KeepVanillaChance.Value;
            float biasStrength = plugin.BiasStrength.Value;
            if (playerCount >= 4)
            {
                keepVanillaChance = plugin.KeepVanillaChance4P.Value;
                biasStrength = plugin.BiasStrength4P.Value;
            }
            else if (playerCount >= 3)
            {
                keepVanillaChance = plugin.KeepVanillaChance3P.Value;
                biasStrength = plugin.BiasStrength3P.Value;
            }

            // These are two independent draws, and the upsize goes ahead only if the first is at
            // least keepVanillaChance and the second is at most biasStrength. With the 4P defaults
            // (0.12 and 0.90), an attempt happens about 0.88 × 0.90 ≈ 79% of the time.
            if (UnityEngine.Random.value < keepVanillaChance || UnityEngine.Random.value > biasStrength)
                return;

            List<IslandPiece> available = CollectAvailableCandidates(source);
            if (available.Count == 0)
                return;

            float currentArea = GetArea(__result);
            // The search starts from the current piece, so only a strictly larger candidate
            // replaces it, and on a tie the earlier piece wins.
            IslandPiece best = __result;
            float bestArea = currentArea;
            for (int i = 0; i < available.Count; i++)
            {
                IslandPiece candidate = available[i];
                float candidateArea = GetArea(candidate);
                if (candidateArea > bestArea)
                {
                    bestArea = candidateArea;
                    best = candidate;
                }
            }

            if (best == null || ReferenceEquals(best, __result))
                return;

            // For example, a current area of 100 with MinAreaGainPct 0.15 needs a best area of at
            // least 115, so 114 keeps the original. A current area of 0 lets any larger candidate
            // through.
            float minimumTargetArea = currentArea * (1f + plugin.MinAreaGainPct.Value);
            if (bestArea < minimumTargetArea)
                return;

            if (plugin.DebugLogging.Value)
                RoomSizeScalingPlugin.Log.LogInfo($"[RoomSizeScale] Up-sized generated room piece area {currentArea:0.00} -> {bestArea:0.00} (players={playerCount}, keep={keepVanillaChance:0.00}, bias={biasStrength:0.00})");

            __result = best;
        }

        /// <summary>
        /// A piece is kept if it has at least one encounter allowed on the current layer whose path
        /// is not yet used. If no piece qualifies, every non-null piece is returned, so the result
        /// is empty only when the source has no non-null entries.
        /// </summary>
        private static List<IslandPiece> CollectAvailableCandidates(List<IslandPiece> source)
        {
            List<IslandPiece> output = new List<IslandPiece>();

            for (int i = 0; i < source.Count; i++)
            {
                IslandPiece piece = source[i];
                if (piece == null || piece.Encounters == null || piece.Encounters.ObjectList == null)
                    continue;

                int availableCount = 0;
                int availableUsedCount = 0;
                for (int j = 0; j < piece.Encounters.ObjectList.Count; j++)
                {
                    IslandPiece.GameObjectAndProbability encounter = piece.Encounters.ObjectList[j];
                    if (encounter == null || !IsAvailableOnCurrentLayer(encounter))
                        continue;

                    availableCount++;
                    // An encounter with an empty path counts as available and is never counted as
                    // used.
                    if (!string.IsNullOrEmpty(encounter.GameObjectPath) && BiomeGenerator.EncounterAlreadyUsed(encounter.GameObjectPath))
                        availableUsedCount++;
                }

                if (availableCount > 0 && availableUsedCount < availableCount)
                    output.Add(piece);
            }

            if (output.Count == 0)
            {
                for (int i = 0; i < source.Count; i++)
                {
                    if (source[i] != null)
                        output.Add(source[i]);
                }
            }

            return output;
        }

        /// <summary>
        /// Uses the shoelace formula over the polygon's points, which are in the collider's local
        /// space. With fewer than three points, or a zero result, it falls back to width times
        /// height of the world-space bounds. For example, the points (0,0), (2,0), (2,2) and (0,2)
        /// give cross terms 0 + 4 + 4 + 0 = 8, so the area is 8 × 0.5 = 4.
        /// </summary>
        private static float GetArea(IslandPiece piece)
        {
            if (piece == null)
                return 0f;

            PolygonCollider2D collider = piece.Collider;
            if (collider == null)
                return 0f;

            Vector2[] points = collider.points;
            if (points == null || points.Length < 3)
            {
                Vector2 size = collider.bounds.size;
                return size.x * size.y;
            }

            double area = 0d;
            for (int i = 0; i < points.Length; i++)
            {
                Vector2 a = points[i];
                // The modulo wraps the last point back to the first, which closes the polygon.
                Vector2 b = points[(i + 1) % points.Length];
                area += a.x * b.y - b.x * a.y;
            }

            // Taking the absolute value makes clockwise and counter-clockwise point orders give
            // the same area.
            area = Mathf.Abs((float)(area * 0.5));
            return (area > 0f) ? (float)area : collider.bounds.size.x * collider.bounds.size.y;
        }

        private static bool IsAvailableOnCurrentLayer(IslandPiece.GameObjectAndProbability encounter)
        {
            // When all layers are in use, every encounter counts as available. Otherwise layers 1
            // to 4 map to their flags, and any other layer number makes the encounter unavailable.
            if (GameManager.DungeonUseAllLayers)
                return true;

            switch (GameManager.CurrentDungeonLayer)
            {
                case 1:
                    return encounter.LayerOne;
                case 2:
                    return encounter.LayerTwo;
                case 3:
                    return encounter.LayerThree;
                case 4:
                    return encounter.LayerFour;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Because of the hard dependency, BepInEx loads this plugin only when the multiplayer
    /// expansion plugin is present.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.cotlmp.multiplayerexpansion", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class RoomSizeScalingPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.cotlmp.roomsizescaling";
        public const string PluginName = "COTL Multiplayer Room Size Scaling 8P";
        public const string PluginVersion = "0.2.0";

        internal ConfigEntry<bool> Enabled;
        internal ConfigEntry<float> BiasStrength;
        internal ConfigEntry<float> KeepVanillaChance;
        internal ConfigEntry<float> BiasStrength3P;
        internal ConfigEntry<float> KeepVanillaChance3P;
        internal ConfigEntry<float> BiasStrength4P;
        internal ConfigEntry<float> KeepVanillaChance4P;
        internal ConfigEntry<float> MinAreaGainPct;
        internal ConfigEntry<bool> DebugLogging;

        private Harmony _harmony;

        /// <summary>
        /// Instance is set in Awake, and Log dereferences it, so Log must not be used before Awake
        /// runs.
        /// </summary>
        internal static RoomSizeScalingPlugin Instance { get; private set; }
        internal static ManualLogSource Log => Instance.Logger;

        private void Awake()
        {
            Instance = this;

            Enabled = Config.Bind("General", "Enabled", true, "Enable generated room size scaling.");
            // Each value is a probability restricted to the range 0 to 1.
            BiasStrength = Config.Bind("General", "BiasStrength", 0.70f, new ConfigDescription("Chance to attempt an upsize roll each generated room (0..1).", new AcceptableValueRange<float>(0f, 1f)));
            KeepVanillaChance = Config.Bind("General", "KeepVanillaChance", 0.35f, new ConfigDescription("Chance to keep vanilla selection for room-flow variety (0..1).", new AcceptableValueRange<float>(0f, 1f)));
            BiasStrength3P = Config.Bind("Multiplayer", "BiasStrength3P", 0.85f, new ConfigDescription("Upsize roll chance when 3 players are active.", new AcceptableValueRange<float>(0f, 1f)));
            KeepVanillaChance3P = Config.Bind("Multiplayer", "KeepVanillaChance3P", 0.25f, new ConfigDescription("Chance to keep vanilla room size when 3 players are active.", new AcceptableValueRange<float>(0f, 1f)));
            BiasStrength4P = Config.Bind("Multiplayer", "BiasStrength4P", 0.90f, new ConfigDescription("Upsize roll chance when 4-8 players are active.", new AcceptableValueRange<float>(0f, 1f)));
            KeepVanillaChance4P = Config.Bind("Multiplayer", "KeepVanillaChance4P", 0.12f, new ConfigDescription("Chance to keep vanilla room size when 4-8 players are active.", new AcceptableValueRange<float>(0f, 1f)));
            // This is a fraction, not a percentage: the default 0.15 requires 15% more area, and
            // the range allows up to 2.0, which means three times the area.
            MinAreaGainPct = Config.Bind("General", "MinAreaGainPct", 0.15f, new ConfigDescription("Minimum area gain required to swap to a larger generated room piece.", new AcceptableValueRange<float>(0f, 2f)));
            DebugLogging = Config.Bind("Debug", "DebugLogging", false, "Verbose room-size selection logs.");

            // Using the plugin GUID as the Harmony id lets UnpatchSelf in OnDestroy remove only
            // the patches this plugin applied.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo($"COTL Multiplayer Room Size Scaling v{PluginVersion}-8P loaded.");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }
}
