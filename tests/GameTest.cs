/*
 * Runs the PastureBounds tests against one shared, running game. GameFixture is built once for the
 * "Game" collection. It loads the plug-in, loads the vanilla prefabs, starts the game and creates
 * a local player. GameTest subclasses then use static helpers to place stakes, spawn boars, step
 * frames and capture console output. After each test, Dispose destroys the stakes and every
 * character except the player, resets the listed settings to their defaults and clears player and
 * HUD state, so the next test starts from the same world.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using PastureBounds;
using UnityEngine;
using Xunit;

namespace PastureBounds.Tests
{
    /// <summary>
    /// Loads the plug-in and starts the game once, as the host does: Harmony patches once per
    /// process.
    /// </summary>
    public sealed class GameFixture
    {
        public GameFixture()
        {
            Chainloader.LoadPlugins(typeof(PastureBoundsPlugin).Assembly);
            VanillaPrefabs.Load();
            Jotunn.Main.StartGame();
            // The player is created last because its prefab is looked up through
            // ZNetScene.instance, which is only used after the game has started.
            Player.m_localPlayer = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<Player>();
        }
    }

    // The game state is static, so the tests run one at a time.
    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    [Collection("Game")]
    public abstract class GameTest : IDisposable
    {
        protected static Player LocalPlayer => Player.m_localPlayer;
        protected static PastureBoundsPlugin Plugin => Chainloader.ManagerObject.GetComponent<PastureBoundsPlugin>();
        protected static GameObject StakePrefab => PieceManager.Instance.GetPiece(PastureBoundsPlugin.StakePrefabName).PiecePrefab;

        protected static PastureStake Place(float x, float z)
        {
            return UnityEngine.Object.Instantiate(StakePrefab, new Vector3(x, 0f, z), Quaternion.identity).GetComponent<PastureStake>();
        }

        protected static Character Spawn(float x, float z, bool tamed)
        {
            var boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(x, 0f, z), Quaternion.identity).GetComponent<Character>();
            boar.SetTamed(tamed);
            return boar;
        }

        /// <summary>
        /// Steps the game in fixed 0.02 s frames, calling everyFrame before each one. Run(0.02f)
        /// gives one frame and Run(10f) about 500; a zero length runs none.
        /// </summary>
        protected static void Run(float seconds, Action everyFrame = null)
        {
            for (float t = 0f; t < seconds; t += 0.02f)
            {
                everyFrame?.Invoke();
                PlayerLoop.RunFrame(0.02f);
            }
        }

        protected static void HoldHammer(bool hold)
        {
            LocalPlayer.m_rightItem = hold ? ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData : null;
        }

        /// <summary>
        /// Redirects Console.Out into a buffer while the action runs and returns the captured text.
        /// The finally block restores the previous writer even if the action throws.
        /// </summary>
        protected static string CaptureLog(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        public void Dispose()
        {
            // The loop walks a snapshot, so stakes leaving the live list as they are destroyed
            // cannot disturb it.
            foreach (var stake in PastureStake.ActiveStakeList.ToArray())
            {
                UnityEngine.Object.Destroy(stake.gameObject);
            }
            foreach (var character in Character.GetAllCharacters().ToArray())
            {
                if (character != LocalPlayer)
                {
                    UnityEngine.Object.Destroy(character.gameObject);
                }
            }
            // Every setting a test may change is reset here; a setting missing from this list
            // would leak its value into later tests.
            Reset(PastureBoundsPlugin.MaxLinkDistance);
            Reset(PastureBoundsPlugin.HammerLineAlpha);
            Reset(PastureBoundsPlugin.BumpPulseAlpha);
            Reset(PastureBoundsPlugin.BumpPulseDuration);
            Reset(PastureBoundsPlugin.LineColor);
            Reset(PastureBoundsPlugin.AllowFollowingAnimalsToPass);
            Reset(PastureBoundsPlugin.BuildRecipe);
            Reset(PastureBoundsPlugin.CraftingStation);
            LocalPlayer.transform.position = Vector3.zero;
            HoldHammer(false);
            MessageHud.instance.m_messages.Clear();
        }

        /// <summary>
        /// DefaultValue is held as an object, so it is cast back to the entry's type before being
        /// assigned.
        /// </summary>
        private static void Reset<T>(ConfigEntry<T> entry) => entry.Value = (T)entry.DefaultValue;
    }
}
