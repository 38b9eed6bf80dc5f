/*
 * Checks the plug-in's setup: how its settings are bound and range-limited, the barrier physics
 * layer it picks, its Harmony patches, and how it registers the stake piece. The tests also check
 * how the stake's cost and crafting station follow the settings. Several tests change or
 * re-register shared game state, such as ObjectDB items, the piece registration and the graphics
 * device type, and then restore it, because every test shares one game.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace PastureBounds.Tests
{
    public class PluginTests : GameTest
    {
        private static Piece StakePiece => StakePrefab.GetComponent<Piece>();

        private static string[] Cost(Piece piece) => piece.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}:{r.m_recover}").ToArray();

        [Fact]
        public void Load_BindsSettingsPicksBarrierLayerAndPatches()
        {
            // These are the defaults the fixture's load produces; Dispose restores them after
            // every test.
            Assert.Equal(15f, PastureBoundsPlugin.MaxLinkDistance.Value);
            Assert.True(PastureBoundsPlugin.AllowFollowingAnimalsToPass.Value);
            Assert.Equal(0.25f, PastureBoundsPlugin.HammerLineAlpha.Value);
            Assert.Equal(0.7f, PastureBoundsPlugin.BumpPulseAlpha.Value);
            Assert.Equal(1f, PastureBoundsPlugin.BumpPulseDuration.Value);
            Assert.Equal(new Color(0.4f, 1f, 0.8f, 1f), PastureBoundsPlugin.LineColor.Value);
            Assert.Equal("ElderBark:1,Pukeberries:1", PastureBoundsPlugin.BuildRecipe.Value);
            Assert.Equal(string.Empty, PastureBoundsPlugin.CraftingStation.Value);
            var attributes = (ConfigurationManagerAttributes)PastureBoundsPlugin.CraftingStation.Description.Tags[0];
            Assert.True(attributes.IsAdminOnly);

            // The link distance is clamped to 2–50 m: 80 is stored as 50 and 1 is stored as 2.
            PastureBoundsPlugin.MaxLinkDistance.Value = 80f;
            Assert.Equal(50f, PastureBoundsPlugin.MaxLinkDistance.Value);
            PastureBoundsPlugin.MaxLinkDistance.Value = 1f;
            Assert.Equal(2f, PastureBoundsPlugin.MaxLinkDistance.Value);

            // The chosen barrier layer has no name, and it collides only with the layers named
            // "character" and "character_net". It ignores all other layers.
            int layer = PastureBoundsPlugin.BarrierLayer;
            Assert.Equal(string.Empty, LayerMask.LayerToName(layer));
            for (int i = 0; i < 32; i++)
            {
                string name = LayerMask.LayerToName(i);
                Assert.Equal(name != "character" && name != "character_net", Physics.GetIgnoreLayerCollision(layer, i));
            }

            var patched = new MethodBase[]
            {
                AccessTools.Method(typeof(Character), "Start"),
                AccessTools.Method(typeof(Character), "OnDestroy"),
                AccessTools.Method(typeof(Character), "SetTamed"),
                AccessTools.Method(typeof(Character), "RPC_SetTamed"),
                AccessTools.Method(typeof(Character), "CustomFixedUpdate"),
                AccessTools.Method(typeof(MonsterAI), "SetFollowTarget"),
                AccessTools.Method(typeof(BaseAI), "MoveTowards"),
            };
            // Each listed method must carry a patch owned by the plug-in's GUID.
            Assert.All(patched, m => Assert.Contains(PastureBoundsPlugin.PluginGUID, Harmony.GetPatchInfo(m).Owners));
        }

        [Fact]
        public void VanillaPrefabsAvailable_RegistersHalfSizeStakeOnce()
        {
            var custom = PieceManager.Instance.GetPiece(PastureBoundsPlugin.StakePrefabName);
            GameObject prefab = custom.PiecePrefab;
            Assert.Equal("Hammer", custom.PieceTable);
            Assert.Equal(Piece.PieceCategory.Misc, custom.Piece.m_category);
            Assert.Equal("Pasture Stake", custom.Piece.m_name);
            Assert.NotNull(prefab.GetComponent<PastureStake>());
            Assert.NotNull(prefab.GetComponent<WearNTear>());

            // The 2 m pole centred on its pivot is halved, so it is lifted 0.5 to stand on it.
            Transform visual = prefab.transform.Find("PB_VisualRoot");
            Assert.Equal(Vector3.one * 0.5f, visual.localScale);
            Assert.Equal(0.5f, visual.localPosition.y, 3);
            // The stake has exactly one snap point. It is a direct, inactive child of the prefab
            // root.
            var snaps = prefab.GetComponentsInChildren<Transform>(true).Where(t => t.CompareTag("snappoint")).ToArray();
            Assert.Single(snaps);
            Assert.Same(prefab.transform, snaps[0].parent);
            Assert.False(snaps[0].gameObject.activeSelf);
            Assert.Equal(PastureBoundsPlugin.AnchorHeight, prefab.transform.Find("PB_LineAnchor").localPosition.y);

            // Starting the game a second time must neither log a new registration nor replace the
            // prefab, so the piece is registered only once per process.
            string log = CaptureLog(Jotunn.Main.StartGame);
            Assert.DoesNotContain("Registered", log);
            Assert.Same(prefab, PieceManager.Instance.GetPiece(PastureBoundsPlugin.StakePrefabName).PiecePrefab);
        }

        [Fact]
        public void Icon_IsRenderedOnADevice_AndTheBasePoleIconOnANullDevice()
        {
            Sprite poleIcon = ZNetScene.instance.GetPrefab("wood_pole2").GetComponent<Piece>().m_icon;
            Assert.NotNull(StakePiece.m_icon);
            // On the test's graphics device, the stake gets its own rendered icon rather than the
            // wood_pole2 icon.
            Assert.NotSame(poleIcon, StakePiece.m_icon);

            // Registers the piece afresh, as a dedicated server would have.
            PieceManager.Instance.RemovePiece(PastureBoundsPlugin.StakePrefabName);
            PrefabManager.Instance.RemovePrefab(PastureBoundsPlugin.StakePrefabName);
            // Clearing the private _pieceRegistered flag lets RegisterCustomPieces run again after
            // the piece and prefab are removed.
            typeof(PastureBoundsPlugin).GetField("_pieceRegistered", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Plugin, false);
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            try
            {
                typeof(PastureBoundsPlugin).GetMethod("RegisterCustomPieces", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Plugin, null);
            }
            finally
            {
                // The device type is restored in finally, so later tests keep rendering icons even
                // if registration throws.
                SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            }
            // With a null device, the stake falls back to the base pole's icon.
            Assert.Same(poleIcon, StakePiece.m_icon);
        }

        [Fact]
        public void BuildRecipe_SettingGivesItsCost()
        {
            // Entries are name:amount with an optional recover flag that defaults to true, so
            // "Resin:1:false" gives Resin:1:False.
            PastureBoundsPlugin.BuildRecipe.Value = "Wood:2,Resin:1:false";
            Assert.Equal(new[] { "Wood:2:True", "Resin:1:False" }, Cost(StakePiece));

            // A blank setting means the stake costs nothing.
            PastureBoundsPlugin.BuildRecipe.Value = "  ";
            Assert.Empty(StakePiece.m_resources);

            // Text that holds no usable entry falls back to the default cost.
            PastureBoundsPlugin.BuildRecipe.Value = ":,;";
            Assert.Equal(new[] { "ElderBark:1:True", "Pukeberries:1:True" }, Cost(StakePiece));

            // Amounts that do not parse or are below one count as one.
            PastureBoundsPlugin.BuildRecipe.Value = "Wood:x;Resin:0";
            Assert.Equal(new[] { "Wood:1:True", "Resin:1:True" }, Cost(StakePiece));
        }

        [Fact]
        public void BuildRecipe_ResolvesItemsAsTheyRegisterAndOnSync()
        {
            // Neither item exists yet, so the default cost stands in.
            PastureBoundsPlugin.BuildRecipe.Value = "Stone:4,Flint:2";
            Assert.Equal(new[] { "ElderBark:1:True", "Pukeberries:1:True" }, Cost(StakePiece));

            GameObject stone = AddItem("Stone");
            Jotunn.Main.StartGame();
            // Once Stone exists and the game starts, Stone resolves while the still-unknown Flint
            // is left out rather than restoring the default.
            Assert.Equal(new[] { "Stone:4:True" }, Cost(StakePiece));

            GameObject flint = AddItem("Flint");
            // Receiving the server config resolves the cost again, which picks up Flint.
            SynchronizationManager.ReceiveServerConfig(Plugin.Config);
            Assert.Equal(new[] { "Stone:4:True", "Flint:2:True" }, Cost(StakePiece));

            // The added items are removed because ObjectDB is shared with the other tests.
            ObjectDB.instance.m_items.Remove(stone);
            ObjectDB.instance.m_items.Remove(flint);
        }

        /// <summary>
        /// Adds a minimal item to ObjectDB: an empty object with an ItemDrop, enough for a recipe
        /// to find it by name.
        /// </summary>
        private static GameObject AddItem(string name)
        {
            var item = new GameObject(name);
            item.AddComponent<ItemDrop>();
            ObjectDB.instance.m_items.Add(item);
            return item;
        }

        [Fact]
        public void CraftingStation_FoundByNameOrNoneWithAWarning()
        {
            // The name is trimmed before lookup, so " forge " finds the station named "$forge".
            PastureBoundsPlugin.CraftingStation.Value = " forge ";
            Assert.Equal("$forge", StakePiece.m_craftingStation.m_name);

            // An unknown name leaves the stake with no crafting station and logs a warning.
            string log = CaptureLog(() => PastureBoundsPlugin.CraftingStation.Value = "piece_nowhere");
            Assert.Null(StakePiece.m_craftingStation);
            Assert.Contains("CraftingStation 'piece_nowhere' was not found", log);
        }

        [Fact]
        public void NewCost_ReachesPlacedStakesAndRefreshesKnownRecipes()
        {
            Piece placed = Place(0f, 0f).GetComponent<Piece>();
            int updates = LocalPlayer.m_knownRecipesUpdates;

            PastureBoundsPlugin.BuildRecipe.Value = "Wood:3";

            // A new cost reaches stakes that are already placed, and the player's known recipes
            // are refreshed exactly once.
            Assert.Equal(new[] { "Wood:3:True" }, Cost(placed));
            Assert.Equal(updates + 1, LocalPlayer.m_knownRecipesUpdates);
        }
    }
}
