/*
 * Sets the player count from the first argument, or 1 when there is none, then adds the plug-in,
 * builds a room from three square pieces of side 4, 8 and 16, and prints each of ten picks before
 * destroying the plug-in.
 */
using System;
using COTLMultiplayerRoomSizeScaling;
using MMRoomGeneration;
using UnityEngine;

// Does the loader's and the game's part: loads the plug-in, then generates ten rooms.
internal static class Program
{
    private static void Main(string[] args)
    {
        PlayerFarming.playersCount = args.Length > 0 ? int.Parse(args[0]) : 1;
        RoomSizeScalingPlugin plugin = new GameObject().AddComponent<RoomSizeScalingPlugin>();

        GenerateRoom room = new GenerateRoom();
        room.StartPieces.Add(MakePiece("small", 4f));
        room.StartPieces.Add(MakePiece("medium", 8f));
        room.StartPieces.Add(MakePiece("large", 16f));
        for (int i = 1; i <= 10; i++)
            Console.WriteLine($"room {i}: {room.GetRandomEncounterIsland().Name}");

        UnityEngine.Object.Destroy(plugin);
    }

    private static IslandPiece MakePiece(string name, float side)
    {
        IslandPiece piece = new IslandPiece { Name = name, Collider = new PolygonCollider2D() };
        piece.Collider.points = new[] { new Vector2(0f, 0f), new Vector2(side, 0f), new Vector2(side, side), new Vector2(0f, side) };
        // Each piece's only encounter is on layer one, the layer the stub game starts on, so every
        // piece can be a candidate.
        piece.Encounters.ObjectList.Add(new IslandPiece.GameObjectAndProbability { GameObjectPath = "Encounters/" + name, LayerOne = true });
        return piece;
    }
}
