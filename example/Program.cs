/*
 * The host's part, played on the stand-ins in stubs/: loads the plug-in as BepInEx does, starts
 * the game, builds a pen of four Pasture Stakes through the placement ghost as a player does, and
 * drives three boars toward a point outside it.
 */
using System;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using PastureBounds;
using UnityEngine;

/// <summary>
/// Loads the plug-in, starts the game, then equips the local player with a hammer and places four
/// stakes at the corners of a square pen by moving the placement ghost and running frames. After
/// each placement it prints the ghost's preview lines and the latest HUD message, and then lists
/// the segments that were built. Three boars start inside the pen and are walked toward a point
/// beyond it, and each one's final position is reported as inside or outside the pen.
/// </summary>
internal static class Program
{
    private const float FrameTime = 0.02f;
    private const float PenHalfSize = 5f;

    private static void Main()
    {
        // Plug-ins are added, and so woken, before StartGame raises its events.
        Chainloader.LoadPlugins(typeof(PastureBoundsPlugin).Assembly);
        VanillaPrefabs.Load();
        Jotunn.Main.StartGame();

        var player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(20f, 0f, 0f), Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        // The player stands at x = 20, 15 m from the pen's nearest side, which is within
        // NearbyDistance, so holding the hammer makes the segments' lines visible.
        player.m_rightItem = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData;

        var stake = PieceManager.Instance.GetPiece(PastureBoundsPlugin.StakePrefabName);
        Console.WriteLine($"Piece {stake.Piece.m_name}: table {stake.PieceTable}, category {stake.Piece.m_category}");
        foreach (var req in stake.Piece.m_resources)
        {
            Console.WriteLine($"  needs {req.m_resItem.name} x{req.m_amount}{(req.m_recover ? "" : " (not refunded)")}");
        }

        GameObject ghost = player.SetupPlacementGhost(stake.PiecePrefab);
        foreach (var corner in new[] { new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(1f, 0f, 1f), new Vector3(-1f, 0f, 1f) })
        {
            // The corners scale to (-5,0,-5), (5,0,-5), (5,0,5) and (-5,0,5), which make a square
            // with 10 m sides.
            ghost.transform.position = corner * PenHalfSize;
            // This frame lets the ghost's Update draw preview lines to stakes already placed; the
            // first corner has none to draw.
            PlayerLoop.RunFrame(FrameTime);
            Console.WriteLine($"Ghost at {ghost.transform.position}");
            foreach (var line in ghost.GetComponentsInChildren<LineRenderer>())
            {
                Console.WriteLine($"  preview line to {line.GetPosition(1)}");
            }
            player.PlacePiece();
            PlayerLoop.RunFrame(FrameTime);
            // This frame runs the new stake's Start, which posts the linking message that is read
            // back here.
            Console.WriteLine($"  placed; message: {MessageHud.instance.m_messages[MessageHud.instance.m_messages.Count - 1]}");
        }
        UnityEngine.Object.Destroy(ghost);

        // Each diagonal is about 14.1 m long, and the other two corners lie 10 m from both of its
        // ends, so ShouldLink rejects the diagonals.
        foreach (var seg in PastureStake.ActiveSegments)
        {
            Console.WriteLine($"Segment {seg.P0} -> {seg.P1}, open ends {seg.OpenEnd0}/{seg.OpenEnd1}");
        }

        var tamed = Spawn("tamed boar", new Vector3(0f, 0f, 1f), true);
        var wild = Spawn("untamed boar", Vector3.zero, false);
        var follower = Spawn("following boar", new Vector3(0f, 0f, -1f), true);
        ((MonsterAI)follower.GetBaseAI()).SetFollowTarget(player.gameObject);

        var target = new Vector3(20f, 0f, 2f);
        // 15 / 0.02 gives 750 frames.
        for (int frame = 0; frame < 15f / FrameTime; frame++)
        {
            foreach (var boar in new[] { tamed, wild, follower })
            {
                boar.GetBaseAI().MoveTo(target, 0.5f, false);
            }
            PlayerLoop.RunFrame(FrameTime);
        }

        foreach (var boar in new[] { tamed, wild, follower })
        {
            Vector3 pos = boar.transform.position;
            // The test is strict, so a boar standing exactly on the line counts as outside.
            bool inside = Mathf.Abs(pos.x) < PenHalfSize && Mathf.Abs(pos.z) < PenHalfSize;
            Console.WriteLine($"The {boar.name} ended at {pos}: {(inside ? "inside" : "outside")} the pen");
        }
    }

    private static Character Spawn(string name, Vector3 position, bool tamed)
    {
        var boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), position, Quaternion.identity).GetComponent<Character>();
        boar.name = name;
        boar.SetTamed(tamed);
        return boar;
    }
}
