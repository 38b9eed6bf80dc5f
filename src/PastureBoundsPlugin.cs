/*
 * Builds a half-size stake piece for the hammer from a clone of a vanilla pole, and keeps its
 * build cost, crafting station and shared visuals in step with admin-only settings. Awake binds
 * the settings, picks a free physics layer for barriers that collides only with character layers,
 * applies every Harmony patch in the assembly and subscribes to three Jotunn events. Once vanilla
 * prefabs exist, the stake is cloned, reshaped and registered a single time.
 * ApplyBuildRecipeConfig then turns the recipe text into real item drops, and it runs again
 * whenever items register, a setting changes or the server syncs config. Static helpers give the
 * PastureStake component the barrier layer, one shared line material and a reflected on-screen
 * message call.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace PastureBounds
{
    /// <summary>
    /// Jotunn refuses a connection unless both server and client run this plugin with the same
    /// major and minor version.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class PastureBoundsPlugin : BaseUnityPlugin
    {
        public const string PluginGUID    = "com.pasturebounds.valheim";
        public const string PluginName    = "PastureBounds";
        public const string PluginVersion = "1.1.4";

        /// <summary>
        /// The same name is used to clone the prefab and to look the piece up again in
        /// RegisterCustomPieces and ApplyBuildRecipeConfig.
        /// </summary>
        public const string StakePrefabName = "PastureBounds_Stake";
        public const string BasePrefabName  = "wood_pole2";
        /// <summary>
        /// Local height of the PB_LineAnchor child above the stake's pivot. It is measured on the
        /// root, whose scale is reset to one, so the half-scale visual root does not shrink it.
        /// </summary>
        public const float  AnchorHeight    = 0.85f;
        /// <summary>
        /// The two fallback branches below also spell this recipe out literally, so all three
        /// places must change together.
        /// </summary>
        public const string DefaultBuildRecipe = "ElderBark:1,Pukeberries:1";

        internal static PastureBoundsPlugin Instance { get; private set; }
        internal static new ManualLogSource Log { get; private set; }

        /// <summary>
        /// This value is used until InitializeBarrierLayer runs, and also when every layer from 8
        /// to 31 already has a name.
        /// </summary>
        public static int BarrierLayer { get; private set; } = 29;

        /// <summary>
        /// Resolved by reflection once, when the type initialises. AccessTools gives null when the
        /// member is absent, and every caller checks for null before invoking.
        /// </summary>
        private static readonly MethodInfo UpdateKnownRecipesMethod = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
        private static readonly MethodInfo CharacterMessageMethod = AccessTools.Method(typeof(Character), "Message");
        /// <summary>
        /// The cached parameter list lets ShowMessage fill in any trailing arguments without
        /// knowing the exact signature.
        /// </summary>
        private static readonly ParameterInfo[] CharacterMessageParams = CharacterMessageMethod?.GetParameters();

        private Harmony _harmony;
        /// <summary>
        /// Set once the piece exists or is found already registered, so RegisterCustomPieces never
        /// adds it twice.
        /// </summary>
        private bool _pieceRegistered;
        /// <summary>
        /// Assigned only after AddPiece. While it is null, ApplyBuildRecipeConfig falls back to a
        /// PieceManager lookup.
        /// </summary>
        private static GameObject _stakePrefab;

        public static ConfigEntry<float> MaxLinkDistance { get; private set; }

        public static ConfigEntry<float> HammerLineAlpha { get; private set; }

        public static ConfigEntry<float> BumpPulseAlpha { get; private set; }

        public static ConfigEntry<float> BumpPulseDuration { get; private set; }

        public static ConfigEntry<Color> LineColor { get; private set; }

        public static ConfigEntry<bool> AllowFollowingAnimalsToPass { get; private set; }

        public static ConfigEntry<string> BuildRecipe { get; private set; }

        public static ConfigEntry<string> CraftingStation { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log      = base.Logger;

            // Settings are bound before the events below are subscribed, because every handler
            // reads these entries.
            BindConfiguration();
            // The layer is chosen here and chosen again just before the prefab is built in
            // RegisterCustomPieces.
            InitializeBarrierLayer();

            _harmony = new Harmony(PluginGUID);
            _harmony.PatchAll(typeof(PastureBoundsPlugin).Assembly);

            // RegisterCustomPieces builds the stake, and ApplyBuildRecipeConfig needs registered
            // items to resolve recipe names. OnConfigSynchronized reapplies everything once server
            // values arrive.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterCustomPieces;
            ItemManager.OnItemsRegistered += ApplyBuildRecipeConfig;
            SynchronizationManager.OnConfigurationSynchronized += OnConfigSynchronized;
        }

        private void OnDestroy()
        {
            // Removing a delegate that is no longer subscribed does nothing, so it is fine that
            // RegisterCustomPieces has already unsubscribed itself.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterCustomPieces;
            ItemManager.OnItemsRegistered -= ApplyBuildRecipeConfig;
            SynchronizationManager.OnConfigurationSynchronized -= OnConfigSynchronized;
        }

        private void BindConfiguration()
        {
            // One attributes object is shared by every entry. IsAdminOnly lets only admins change
            // these values, and Jotunn pushes the server's values to clients.
            var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // AcceptableValueRange makes BepInEx clamp stored values, so a MaxLinkDistance of 80
            // is read as 50 and 1 is read as 2.
            MaxLinkDistance = Config.Bind(
                "General",
                "MaxLinkDistance",
                15f,
                new ConfigDescription(
                    "Maximum distance in meters between two linked Pasture Stakes.",
                    new AcceptableValueRange<float>(2f, 50f),
                    adminOnly));

            AllowFollowingAnimalsToPass = Config.Bind(
                "Containment",
                "AllowFollowingAnimalsToPass",
                true,
                new ConfigDescription(
                    "Allow tamed animals that are actively following a player (or being ridden) to pass freely through boundaries.",
                    null,
                    adminOnly));

            HammerLineAlpha = Config.Bind(
                "Visuals",
                "HammerLineAlpha",
                0.25f,
                new ConfigDescription(
                    "Opacity of nearby boundary lines while the local player holds a Hammer (0 = invisible, 1 = opaque).",
                    new AcceptableValueRange<float>(0f, 1f),
                    adminOnly));

            BumpPulseAlpha = Config.Bind(
                "Visuals",
                "BumpPulseAlpha",
                0.7f,
                new ConfigDescription(
                    "Peak opacity when a blocked tamed animal bumps or deflects off a boundary segment.",
                    new AcceptableValueRange<float>(0f, 1f),
                    adminOnly));

            BumpPulseDuration = Config.Bind(
                "Visuals",
                "BumpPulseDuration",
                1.0f,
                new ConfigDescription(
                    "Duration in seconds for the boundary bump pulse to fade back out.",
                    new AcceptableValueRange<float>(0.1f, 5f),
                    adminOnly));

            LineColor = Config.Bind(
                "Visuals",
                "LineColor",
                new Color(0.4f, 1f, 0.8f, 1f),
                new ConfigDescription(
                    "Color of the Pasture Stake boundary lines and placement preview.",
                    null,
                    adminOnly));

            // An empty string gives free placement, while text that parses to nothing valid falls
            // back to the default recipe.
            BuildRecipe = Config.Bind(
                "Recipe",
                "BuildRecipe",
                DefaultBuildRecipe,
                new ConfigDescription(
                    "Build recipe for the Pasture Stake as comma-separated ItemPrefab:Amount[:Recover] entries (e.g. 'ElderBark:1,Pukeberries:1' or 'Wood:2,Resin:1:false'). Leave empty for free placement.",
                    null,
                    adminOnly));

            CraftingStation = Config.Bind(
                "Recipe",
                "CraftingStation",
                string.Empty,
                new ConfigDescription(
                    "Optional crafting station prefab required to build Pasture Stakes (e.g. 'piece_workbench', 'piece_stonecutter', 'forge'). Leave empty for none.",
                    null,
                    adminOnly));

            // Each change is pushed to live stakes at once. BumpPulseAlpha and BumpPulseDuration
            // have no handler here; any use of them has to read the current value itself.
            MaxLinkDistance.SettingChanged += (_, _) => PastureStake.RefreshAllStakeSegments();
            LineColor.SettingChanged += (_, _) => PastureStake.RefreshAllVisualStyles();
            HammerLineAlpha.SettingChanged += (_, _) => PastureStake.RefreshAllVisualStyles();
            AllowFollowingAnimalsToPass.SettingChanged += (_, _) => PastureStake.RefreshAllCharacterCollisions();
            BuildRecipe.SettingChanged += (_, _) => ApplyBuildRecipeConfig();
            CraftingStation.SettingChanged += (_, _) => ApplyBuildRecipeConfig();
        }

        /// <summary>
        /// A sync can change any setting at once, so the recipe, segments, visual style and
        /// collision rules are all refreshed together.
        /// </summary>
        private static void OnConfigSynchronized(object sender, ConfigurationSynchronizationEventArgs e)
        {
            ApplyBuildRecipeConfig();
            PastureStake.RefreshAllStakeSegments();
            PastureStake.RefreshAllVisualStyles();
            PastureStake.RefreshAllCharacterCollisions();
        }

        /// <summary>
        /// Scans downward from 31 to 8 (user layers start at 8) for the highest layer with no name.
        /// For example, if layers 31 and 30 are named and 29 is not, BarrierLayer becomes 29.
        /// </summary>
        public static void InitializeBarrierLayer()
        {
            int layer = -1;
            for (int i = 31; i >= 8; i--)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i)))
                {
                    layer = i;
                    break;
                }
            }
            BarrierLayer = layer >= 0 ? layer : 29;

            // NameToLayer gives -1 for an unknown name. If neither name exists, no index matches
            // and the barrier layer collides with nothing.
            int charLayer = LayerMask.NameToLayer("character");
            int charNetLayer = LayerMask.NameToLayer("character_net");
            for (int i = 0; i < 32; i++)
            {
                bool shouldCollide = (i == charLayer || i == charNetLayer);
                // The barrier layer collides only with the two character layers and ignores every
                // other layer, including itself.
                Physics.IgnoreLayerCollision(BarrierLayer, i, !shouldCollide);
            }
        }

        private void RegisterCustomPieces()
        {
            // The handler unsubscribes first, so later firings of the event never rebuild the
            // piece.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterCustomPieces;

            // If PieceManager already knows the piece, the flag is set and the method returns
            // without cloning again.
            if (_pieceRegistered || PieceManager.Instance.GetPiece(StakePrefabName) != null)
            {
                _pieceRegistered = true;
                return;
            }

            InitializeBarrierLayer();

            GameObject basePrefab = PrefabManager.Instance.GetPrefab(BasePrefabName);
            if (basePrefab == null)
            {
                Log.LogError($"Could not find vanilla base prefab '{BasePrefabName}'.");
                return;
            }

            // CreateClonedPrefab registers the clone with Jotunn, so every change made to it below
            // is part of the registered prefab.
            GameObject stakePrefab = PrefabManager.Instance.CreateClonedPrefab(StakePrefabName, BasePrefabName);
            if (stakePrefab == null)
            {
                Log.LogError($"Failed to clone '{BasePrefabName}' into '{StakePrefabName}'.");
                return;
            }

            // Geometry is reshaped before the icon is rendered, so the icon shows the half-size,
            // tinted stake.
            ConfigureStakePrefabGeometryAndVisuals(stakePrefab);

            Sprite icon = null;
            // A Null graphics device cannot render. Headless runs skip straight to the base
            // piece's icon, and so does a failed render.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                try
                {
                    var renderRequest = new RenderManager.RenderRequest(stakePrefab)
                    {
                        Rotation = RenderManager.IsometricRotation,
                        Width = 128,
                        Height = 128,
                        UseCache = false,
                    };
                    icon = RenderManager.Instance.Render(renderRequest);
                }
                catch (Exception ex)
                {
                    Log.LogWarning($"Failed to render custom icon for {StakePrefabName}, falling back to {BasePrefabName} icon: {ex.Message}");
                }
            }

            if (icon == null)
            {
                var basePiece = basePrefab.GetComponent<Piece>();
                if (basePiece != null)
                {
                    icon = basePiece.m_icon;
                }
            }

            var pieceConfig = new PieceConfig
            {
                Name = "Pasture Stake",
                Description = "A wooden stake steeped in Bukeperries. Forms an invisible boundary that only tamed animals refuse to cross.",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStation?.Value?.Trim() ?? string.Empty,
                Icon = icon,
                AllowedInDungeons = false,
                Requirements = ParseRequirementConfigs(BuildRecipe?.Value ?? DefaultBuildRecipe)
            };

            // fixReference is false because the prefab is a real clone of a vanilla prefab and has
            // no Jotunn mock references to resolve.
            var customPiece = new CustomPiece(stakePrefab, fixReference: false, pieceConfig);
            PieceManager.Instance.AddPiece(customPiece);

            _stakePrefab = stakePrefab;

            // These are the same Piece flags set in ConfigureStakePrefabGeometryAndVisuals,
            // written again after AddPiece has applied the PieceConfig.
            var piece = stakePrefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_primaryTarget = false;
                piece.m_randomTarget = false;
                piece.m_targetNonPlayerBuilt = false;
                piece.m_groundOnly = false;
                piece.m_groundPiece = false;
                piece.m_notOnWood = false;
                piece.m_notOnTiltingSurface = false;
                piece.m_allowedInDeepSnow = true;
            }

            // Resolves the recipe right away in case items are already registered. If they are
            // not, the OnItemsRegistered subscription runs it later.
            ApplyBuildRecipeConfig();

            _pieceRegistered = true;
            Log.LogInfo($"Registered '{StakePrefabName}' (Pasture Stake) in Hammer -> Misc.");
        }

        /// <summary>
        /// Splits on commas or semicolons, then on colons into item, amount and optional recover
        /// flag. For example, 'Wood:2,Resin:1:false' gives Wood×2 refundable and Resin×1 not
        /// refundable. Returns an empty array for blank input and the default pair when no entry
        /// survives.
        /// </summary>
        private static Jotunn.Configs.RequirementConfig[] ParseRequirementConfigs(string recipeStr)
        {
            if (string.IsNullOrWhiteSpace(recipeStr))
            {
                return Array.Empty<Jotunn.Configs.RequirementConfig>();
            }

            string[] parts = recipeStr.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var list = new List<Jotunn.Configs.RequirementConfig>();
            foreach (var part in parts)
            {
                var entry = part.Trim();
                if (string.IsNullOrEmpty(entry))
                {
                    continue;
                }

                // Extra fields after the third are ignored. An entry like ':3' has an empty item
                // name and is skipped.
                string[] fields = entry.Split(':');
                string item = fields[0].Trim();
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }

                int amount = 1;
                // An amount that does not parse, as in 'Stone:x', stays 1. A parsed amount of 0 or
                // less is raised to 1.
                if (fields.Length >= 2 && int.TryParse(fields[1].Trim(), out int amt))
                {
                    amount = Mathf.Max(1, amt);
                }

                bool recover = true;
                // Recover stays true unless the third field parses as a bool, so 'Resin:1:no'
                // still refunds.
                if (fields.Length >= 3 && bool.TryParse(fields[2].Trim(), out bool rec))
                {
                    recover = rec;
                }

                // The third argument is always 0. Only item, amount and recover come from the
                // config text.
                list.Add(new Jotunn.Configs.RequirementConfig(item, amount, 0, recover));
            }

            // Reached only when the input was not blank but every entry was dropped, for example
            // ':,;'.
            if (list.Count == 0)
            {
                Log?.LogWarning($"BuildRecipe '{recipeStr}' contained no valid entries; falling back to '{DefaultBuildRecipe}'.");
                return new Jotunn.Configs.RequirementConfig[]
                {
                    new Jotunn.Configs.RequirementConfig("ElderBark", 1, 0, true),
                    new Jotunn.Configs.RequirementConfig("Pukeberries", 1, 0, true)
                };
            }

            return list.ToArray();
        }

        /// <summary>
        /// Looks in ObjectDB first, then falls back to Jotunn's prefab registry. Returns null when
        /// neither has the prefab or the prefab has no ItemDrop.
        /// </summary>
        private static ItemDrop ResolveItemDrop(string itemName)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                return null;
            }

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
            if (prefab == null && PrefabManager.Instance != null)
            {
                prefab = PrefabManager.Instance.GetPrefab(itemName);
            }

            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// Gives null for blank input and also for an unknown name. Either way the stake then needs
        /// no station; only the unknown case logs a warning.
        /// </summary>
        private static CraftingStation ResolveCraftingStation(string stationName)
        {
            if (string.IsNullOrWhiteSpace(stationName))
            {
                return null;
            }

            string trimmed = stationName.Trim();
            // Jotunn's registry is checked first, then ZNetScene, whichever is available.
            GameObject stationPrefab = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(trimmed) : null;
            if (stationPrefab == null && ZNetScene.instance != null)
            {
                stationPrefab = ZNetScene.instance.GetPrefab(trimmed);
            }

            var stationComponent = stationPrefab != null ? stationPrefab.GetComponent<CraftingStation>() : null;
            if (stationComponent == null)
            {
                Log?.LogWarning($"PastureBounds CraftingStation '{trimmed}' was not found; defaulting to no crafting station.");
            }

            return stationComponent;
        }

        /// <summary>
        /// Turns the recipe text into Piece.Requirement entries backed by real ItemDrop components,
        /// sets them and the crafting station on the prefab, then copies the same array to every
        /// live stake. It returns silently until the stake prefab exists, so calls made before
        /// registration do nothing.
        /// </summary>
        public static void ApplyBuildRecipeConfig()
        {
            GameObject stakePrefab = _stakePrefab;
            if (stakePrefab == null && PieceManager.Instance != null)
            {
                stakePrefab = PieceManager.Instance.GetPiece(StakePrefabName)?.PiecePrefab;
            }

            if (stakePrefab == null)
            {
                return;
            }

            var piece = stakePrefab.GetComponent<Piece>();
            if (piece == null)
            {
                return;
            }

            // If config is not bound yet, the default recipe is used. A blank value gives an empty
            // array, which makes the stake free.
            string recipeStr = BuildRecipe != null ? BuildRecipe.Value : DefaultBuildRecipe;
            Piece.Requirement[] requirements;
            if (string.IsNullOrWhiteSpace(recipeStr))
            {
                requirements = Array.Empty<Piece.Requirement>();
            }
            else
            {
                var configs = ParseRequirementConfigs(recipeStr);
                var list = new List<Piece.Requirement>(configs.Length);
                for (int i = 0; i < configs.Length; i++)
                {
                    // Items that cannot be resolved yet are skipped, so a misspelled name only
                    // shrinks the cost. It does not block placement.
                    ItemDrop itemDrop = ResolveItemDrop(configs[i].Item);
                    if (itemDrop == null)
                    {
                        Log?.LogWarning($"PastureBounds BuildRecipe: item prefab '{configs[i].Item}' not found, skipping.");
                        continue;
                    }

                    list.Add(new Piece.Requirement
                    {
                        m_resItem = itemDrop,
                        m_amount = Mathf.Max(1, configs[i].Amount),
                        m_recover = configs[i].Recover
                    });
                }

                // When no item resolved at all, the default items are tried. If those do not
                // resolve either, the list stays empty and the stake costs nothing.
                if (list.Count == 0 && configs.Length > 0)
                {
                    Log?.LogWarning($"PastureBounds BuildRecipe '{recipeStr}' resolved 0 valid items; falling back to default '{DefaultBuildRecipe}'.");
                    var elderBarkDrop = ResolveItemDrop("ElderBark");
                    var pukeberriesDrop = ResolveItemDrop("Pukeberries");
                    if (elderBarkDrop != null)
                    {
                        list.Add(new Piece.Requirement { m_resItem = elderBarkDrop, m_amount = 1, m_recover = true });
                    }
                    if (pukeberriesDrop != null)
                    {
                        list.Add(new Piece.Requirement { m_resItem = pukeberriesDrop, m_amount = 1, m_recover = true });
                    }
                }

                requirements = list.ToArray();
            }

            // This one array instance is shared by the prefab and every live stake's Piece in the
            // loop below.
            piece.m_resources = requirements;
            piece.m_craftingStation = ResolveCraftingStation(CraftingStation != null ? CraftingStation.Value : string.Empty);

            // Placed stakes keep their own Piece component. Without this loop, already-built
            // stakes would keep refunding the old cost.
            for (int i = 0; i < PastureStake.ActiveStakeList.Count; i++)
            {
                var stake = PastureStake.ActiveStakeList[i];
                if (stake == null)
                {
                    continue;
                }
                var stakePiece = stake.GetComponent<Piece>();
                if (stakePiece != null)
                {
                    stakePiece.m_resources = requirements;
                }
            }

            // Asks the local player to rebuild the known-recipe list, so the build menu shows the
            // new cost without a relog. Failures are logged at debug level only.
            if (Player.m_localPlayer != null && UpdateKnownRecipesMethod != null)
            {
                try
                {
                    UpdateKnownRecipesMethod.Invoke(Player.m_localPlayer, null);
                }
                catch (Exception ex)
                {
                    Log?.LogDebug($"Could not refresh player known recipes: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Makes one visual state permanent, shrinks all existing children to half scale under
        /// PB_VisualRoot, and lifts them so the lowest active mesh sits at the pivot. It then adds
        /// a single snap point, the line anchor, the placement flags and the PastureStake
        /// component. The order matters: the bottom can only be measured after scaling, and the new
        /// children are added after the reparenting so they stay at full scale.
        /// </summary>
        private static void ConfigureStakePrefabGeometryAndVisuals(GameObject stakePrefab)
        {
            stakePrefab.transform.localScale = Vector3.one;

            // Snap points are collected first and destroyed afterward, because destroying children
            // inside the loop would shift the indices GetChild relies on.
            var childSnapPoints = new List<GameObject>();
            for (int i = 0; i < stakePrefab.transform.childCount; i++)
            {
                Transform child = stakePrefab.transform.GetChild(i);
                if (child.CompareTag("snappoint") || child.name.IndexOf("snappoint", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    childSnapPoints.Add(child.gameObject);
                }
            }

            for (int i = 0; i < childSnapPoints.Count; i++)
            {
                UnityEngine.Object.DestroyImmediate(childSnapPoints[i]);
            }

            var wnt = stakePrefab.GetComponent<WearNTear>();
            if (wnt != null)
            {
                wnt.m_noRoofWear = true;

                // The worn look is used only when the worn object has mesh renderers and is not
                // nested inside the new object. Deactivating the new object would otherwise hide
                // the worn object too.
                bool hasWorn = wnt.m_worn != null && wnt.m_worn.GetComponentsInChildren<MeshRenderer>(true).Length > 0;
                bool wornIsNestedInNew = wnt.m_worn != null && wnt.m_new != null && wnt.m_worn != wnt.m_new && wnt.m_worn.transform.IsChildOf(wnt.m_new.transform);

                if (hasWorn && !wornIsNestedInNew)
                {
                    GameObject newObj = wnt.m_new;
                    GameObject brokenObj = wnt.m_broken;
                    GameObject wornObj = wnt.m_worn;

                    if (newObj != null && newObj != wornObj)
                    {
                        // Checks whether the worn object already has any collider. If it has none,
                        // the new object's colliders are carried over before the new object is
                        // switched off.
                        var wornColliders = wornObj.GetComponentsInChildren<Collider>(true);
                        if (wornColliders == null || wornColliders.Length == 0)
                        {
                            var newObjColliders = newObj.GetComponentsInChildren<Collider>(true);
                            foreach (var col in newObjColliders)
                            {
                                // A collider on the new object itself is copied onto the worn
                                // object. Colliders on its children are moved to the root so they
                                // stay active after it is disabled.
                                if (col.gameObject == newObj)
                                {
                                    CopyColliderTo(col, wornObj);
                                }
                                else
                                {
                                    // SetParent with true keeps the world pose. These colliders
                                    // are later moved into PB_VisualRoot along with the other
                                    // children and so are halved too.
                                    col.transform.SetParent(stakePrefab.transform, true);
                                }
                            }
                        }

                        newObj.SetActive(false);
                    }

                    if (brokenObj != null && brokenObj != wornObj)
                    {
                        brokenObj.SetActive(false);
                    }

                    // The worn object and its non-snow renderers are forced on, since they may
                    // have been inactive in the vanilla prefab.
                    wornObj.SetActive(true);

                    var renderers = wornObj.GetComponentsInChildren<MeshRenderer>(true);
                    foreach (var r in renderers)
                    {
                        if (r != wnt.m_snow && r != wnt.m_snowWorn && r != wnt.m_snowBroken)
                        {
                            r.gameObject.SetActive(true);
                            r.enabled = true;
                        }
                    }

                    // Pointing m_new and m_broken at the worn object means damage-state changes
                    // keep showing the same mesh.
                    wnt.m_new = wornObj;
                    wnt.m_broken = wornObj;

                    // The snow overlays get the same treatment: the other snow variants are hidden
                    // and every snow slot points at the worn snow renderer.
                    if (wnt.m_snowWorn != null && wnt.m_snowWorn.gameObject != wornObj)
                    {
                        if (wnt.m_snow != null && wnt.m_snow != wnt.m_snowWorn)
                        {
                            wnt.m_snow.gameObject.SetActive(false);
                        }
                        if (wnt.m_snowBroken != null && wnt.m_snowBroken != wnt.m_snowWorn)
                        {
                            wnt.m_snowBroken.gameObject.SetActive(false);
                        }
                        wnt.m_snow = wnt.m_snowWorn;
                        wnt.m_snowBroken = wnt.m_snowWorn;
                    }
                }
                else
                {
                    if (wnt.m_new != null)
                    {
                        wnt.m_new.SetActive(true);
                    }

                    var renderers = stakePrefab.GetComponentsInChildren<MeshRenderer>(true);
                    foreach (var r in renderers)
                    {
                        if (r != wnt.m_snow && r != wnt.m_snowWorn && r != wnt.m_snowBroken)
                        {
                            if (r.sharedMaterial != null)
                            {
                                // Each renderer gets a copy of its material before the tint, so
                                // the shared vanilla pole material is left unchanged.
                                var newMat = new Material(r.sharedMaterial);
                                if (newMat.HasProperty("_Color"))
                                {
                                    newMat.color = new Color(0.55f, 0.6f, 0.5f, 1.0f);
                                }
                                r.sharedMaterial = newMat;
                            }
                        }
                    }
                }
            }

            // A uniform half scale. Root colliders are scaled separately below because they sit on
            // the root, outside PB_VisualRoot.
            Vector3 factor = new Vector3(0.5f, 0.5f, 0.5f);
            // Children are listed before PB_VisualRoot is created, so the new root is never
            // reparented into itself.
            var existingChildren = new List<Transform>(stakePrefab.transform.childCount);
            for (int i = 0; i < stakePrefab.transform.childCount; i++)
            {
                existingChildren.Add(stakePrefab.transform.GetChild(i));
            }

            var visualRoot = new GameObject("PB_VisualRoot");
            visualRoot.transform.SetParent(stakePrefab.transform, false);
            visualRoot.transform.localPosition = Vector3.zero;
            visualRoot.transform.localRotation = Quaternion.identity;
            visualRoot.transform.localScale = factor;

            for (int i = 0; i < existingChildren.Count; i++)
            {
                existingChildren[i].SetParent(visualRoot.transform, false);
            }

            var rootColliders = stakePrefab.GetComponents<Collider>();
            foreach (var col in rootColliders)
            {
                ScaleRootCollider(col, factor);
            }

            // With the half scale in place, the bottom is measured in root space. For example, if
            // the lowest corner is at y = -0.4, yOffset is 0.4 and the visual root and root
            // colliders rise 0.4.
            float minY = ComputeMinLocalY(stakePrefab);
            float yOffset = 0f;
            // The lift is skipped when no bounds were found, when the bottom is within 0.0005 of
            // the pivot, or when it is 3 or more away.
            if (!float.IsInfinity(minY) && Mathf.Abs(minY) > 0.0005f && Mathf.Abs(minY) < 3.0f)
            {
                yOffset = -minY;
                Vector3 pos = visualRoot.transform.localPosition;
                pos.y += yOffset;
                visualRoot.transform.localPosition = pos;

                foreach (var col in rootColliders)
                {
                    OffsetRootColliderY(col, yOffset);
                }
            }

            // This count only feeds the log line below.
            int activeRenderers = 0;
            var rendererList = stakePrefab.GetComponentsInChildren<MeshRenderer>(true);
            foreach (var r in rendererList)
            {
                if (r.enabled && IsActiveUnderRoot(r.transform, stakePrefab.transform))
                {
                    activeRenderers++;
                }
            }

            Log?.LogInfo($"Configured {StakePrefabName} from {BasePrefabName}: scale={factor}, minLocalY={minY:0.000}, yOffset={yOffset:0.000}, activeRenderers={activeRenderers}");

            // The single snap point sits at the pivot. It is tagged so the game treats it as a
            // snap point, and it stays inactive like vanilla snap markers.
            var snap = new GameObject("_snappoint");
            snap.transform.SetParent(stakePrefab.transform, false);
            snap.transform.localPosition = Vector3.zero;
            snap.transform.localRotation = Quaternion.identity;
            snap.transform.localScale = Vector3.one;
            snap.tag = "snappoint";
            snap.SetActive(false);

            var anchor = new GameObject("PB_LineAnchor");
            anchor.transform.SetParent(stakePrefab.transform, false);
            anchor.transform.localPosition = new Vector3(0f, AnchorHeight, 0f);
            anchor.transform.localRotation = Quaternion.identity;
            anchor.transform.localScale = Vector3.one;

            var piece = stakePrefab.GetComponent<Piece>();
            if (piece != null)
            {
                // Cleared here and set later from the CraftingStation setting by
                // ApplyBuildRecipeConfig.
                piece.m_craftingStation = null;
                piece.m_primaryTarget = false;
                piece.m_randomTarget = false;
                piece.m_targetNonPlayerBuilt = false;
                piece.m_groundOnly = false;
                piece.m_groundPiece = false;
                piece.m_notOnWood = false;
                piece.m_notOnTiltingSurface = false;
                piece.m_allowedInDeepSnow = true;
            }

            // The component is added only when the clone lacks it, so every placed stake carries
            // exactly one PastureStake.
            if (stakePrefab.GetComponent<PastureStake>() == null)
            {
                stakePrefab.AddComponent<PastureStake>();
            }
        }

        /// <summary>
        /// Only box and capsule colliders are copied. Any other collider type adds nothing to the
        /// destination.
        /// </summary>
        private static void CopyColliderTo(Collider src, GameObject dst)
        {
            if (src is BoxCollider bc)
            {
                var newBc = dst.AddComponent<BoxCollider>();
                newBc.center = bc.center;
                newBc.size = bc.size;
                newBc.isTrigger = bc.isTrigger;
                newBc.sharedMaterial = bc.sharedMaterial;
            }
            else if (src is CapsuleCollider cc)
            {
                var newCc = dst.AddComponent<CapsuleCollider>();
                newCc.center = cc.center;
                newCc.radius = cc.radius;
                newCc.height = cc.height;
                newCc.direction = cc.direction;
                newCc.isTrigger = cc.isTrigger;
                newCc.sharedMaterial = cc.sharedMaterial;
            }
        }

        /// <summary>
        /// Applies the visual-root scale to a collider on the root. For example, with factor 0.5 a
        /// box of size (0.2, 2, 0.2) centred at (0, 1, 0) becomes size (0.1, 1, 0.1) centred at (0,
        /// 0.5, 0).
        /// </summary>
        private static void ScaleRootCollider(Collider col, Vector3 factor)
        {
            if (col is BoxCollider bc)
            {
                bc.center = Vector3.Scale(bc.center, factor);
                bc.size = Vector3.Scale(bc.size, factor);
            }
            else if (col is CapsuleCollider cc)
            {
                cc.center = Vector3.Scale(cc.center, factor);
                // Direction 1 is Unity's Y axis: height follows y and radius follows the larger
                // horizontal factor. Any other direction scales radius by y and height by x.
                if (cc.direction == 1)
                {
                    cc.height *= factor.y;
                    cc.radius *= Mathf.Max(factor.x, factor.z);
                }
                else
                {
                    cc.radius *= factor.y;
                    cc.height *= factor.x;
                }
            }
        }

        /// <summary>
        /// Only box and capsule centres move, the same two types ScaleRootCollider handles.
        /// </summary>
        private static void OffsetRootColliderY(Collider col, float yOffset)
        {
            if (col is BoxCollider bc)
            {
                var c = bc.center;
                c.y += yOffset;
                bc.center = c;
            }
            else if (col is CapsuleCollider cc)
            {
                var c = cc.center;
                c.y += yOffset;
                cc.center = c;
            }
        }

        /// <summary>
        /// Gives the lowest y, in root-local space, of any active mesh's bounds. If there are no
        /// meshes, it uses active non-trigger box or capsule colliders. If nothing qualifies, it
        /// gives positive infinity, which the caller treats as no lift.
        /// </summary>
        private static float ComputeMinLocalY(GameObject root)
        {
            float minY = float.PositiveInfinity;
            Matrix4x4 toRootLocal = root.transform.worldToLocalMatrix;

            var meshFilters = root.GetComponentsInChildren<MeshFilter>(true);
            foreach (var mf in meshFilters)
            {
                if (mf.sharedMesh == null || !IsActiveUnderRoot(mf.transform, root.transform))
                {
                    continue;
                }
                Bounds b = mf.sharedMesh.bounds;
                // This matrix maps mesh-local points into root-local space, so the 0.5 scale of
                // PB_VisualRoot is included. A mesh bound of extents (0.1, 1, 0.1) at the origin
                // therefore bottoms out at -0.5.
                Matrix4x4 toVisual = toRootLocal * mf.transform.localToWorldMatrix;
                UpdateMinYFromBounds(b.center, b.extents, toVisual, ref minY);
            }

            if (float.IsInfinity(minY))
            {
                var colliders = root.GetComponentsInChildren<Collider>(true);
                foreach (var col in colliders)
                {
                    if (col.isTrigger || !IsActiveUnderRoot(col.transform, root.transform))
                    {
                        continue;
                    }
                    Matrix4x4 toVisual = toRootLocal * col.transform.localToWorldMatrix;
                    if (col is BoxCollider bc)
                    {
                        UpdateMinYFromBounds(bc.center, bc.size * 0.5f, toVisual, ref minY);
                    }
                    else if (col is CapsuleCollider cc)
                    {
                        // A Y-axis capsule reaches down by half its height, and never less than
                        // its radius. Other capsules are treated as a sphere-sized box of their
                        // radius.
                        Vector3 ext = cc.direction == 1
                            ? new Vector3(cc.radius, Mathf.Max(cc.height * 0.5f, cc.radius), cc.radius)
                            : new Vector3(cc.radius, cc.radius, cc.radius);
                        UpdateMinYFromBounds(cc.center, ext, toVisual, ref minY);
                    }
                }
            }

            return minY;
        }

        /// <summary>
        /// Walks from the node up to the root, returning false at the first inactive object. The
        /// root's own active flag counts too.
        /// </summary>
        private static bool IsActiveUnderRoot(Transform node, Transform root)
        {
            Transform t = node;
            while (t != null)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }
                if (t == root)
                {
                    return true;
                }
                t = t.parent;
            }
            // Reached only when the walk passes above the scene root without meeting the given
            // root, so a node outside it counts as active.
            return true;
        }

        /// <summary>
        /// All eight corners are tested, because after rotation any corner of the box can be the
        /// lowest one.
        /// </summary>
        private static void UpdateMinYFromBounds(Vector3 center, Vector3 extents, Matrix4x4 toRoot, ref float minY)
        {
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 corner = center + new Vector3(extents.x * sx, extents.y * sy, extents.z * sz);
                        Vector3 p = toRoot.MultiplyPoint3x4(corner);
                        if (p.y < minY)
                        {
                            minY = p.y;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One material is created and reused by every line, so a change to it shows on all stakes
        /// at once.
        /// </summary>
        private static Material _sharedLineMaterial;

        /// <summary>
        /// Gives null on a headless device or when no shader is found. Callers must handle a null
        /// material.
        /// </summary>
        public static Material GetOrCreateLineMaterial()
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return null;
            }

            if (_sharedLineMaterial != null)
            {
                return _sharedLineMaterial;
            }

            // The shader from the guard stone's connect-effect LineRenderer is kept as a candidate
            // if one can be found.
            Shader vanillaShader = null;
            if (PrefabManager.Instance != null)
            {
                GameObject guardPrefab = PrefabManager.Instance.GetPrefab("guard_stone");
                if (guardPrefab != null)
                {
                    PrivateArea pa = guardPrefab.GetComponent<PrivateArea>();
                    if (pa != null && pa.m_connectEffect != null)
                    {
                        LineRenderer lr = pa.m_connectEffect.GetComponentInChildren<LineRenderer>(true);
                        if (lr != null && lr.sharedMaterial != null && lr.sharedMaterial.shader != null)
                        {
                            vanillaShader = lr.sharedMaterial.shader;
                        }
                    }
                }
            }

            Shader spritesDefault = Shader.Find("Sprites/Default");

            Shader additiveShader = Shader.Find("Legacy Shaders/Particles/Additive")
                                 ?? Shader.Find("Particles/Standard Unlit")
                                 ?? spritesDefault;

            // The preference order is Sprites/Default, then the additive chain, then the guard
            // stone's shader. The vanilla shader is therefore used only when neither built-in
            // shader is found.
            Shader chosenShader = spritesDefault ?? additiveShader ?? vanillaShader;
            if (chosenShader == null)
            {
                return null;
            }

            Material mat = new Material(chosenShader);
            mat.name = "PastureBounds_LineMat";
            // HideAndDontSave keeps the material out of the hierarchy, out of saved scenes and
            // safe from unused-asset unloading.
            mat.hideFlags = HideFlags.HideAndDontSave;
            _sharedLineMaterial = mat;

            // Neutral white tints leave the visible colour to whatever the line renderer itself
            // supplies.
            if (_sharedLineMaterial.HasProperty("_Color"))
            {
                _sharedLineMaterial.SetColor("_Color", Color.white);
            }
            if (_sharedLineMaterial.HasProperty("_TintColor"))
            {
                _sharedLineMaterial.SetColor("_TintColor", Color.white);
            }
            // 3000 is Unity's Transparent render queue, so lines draw after opaque geometry.
            _sharedLineMaterial.renderQueue = 3000;

            return _sharedLineMaterial;
        }

        /// <summary>
        /// Calls the Character message method by reflection with the message type and text. Any
        /// further parameters get their declared default, a zeroed value type or null. Does nothing
        /// when the character is null or the method was not found.
        /// </summary>
        public static void ShowMessage(Character character, MessageHud.MessageType type, string msg)
        {
            if (character == null || CharacterMessageMethod == null || CharacterMessageParams == null)
            {
                return;
            }

            // The method is assumed to take the message type first and the text second. The loop
            // from index 2 fills only the remaining parameters.
            object[] args = new object[CharacterMessageParams.Length];
            args[0] = type;
            args[1] = msg;
            for (int i = 2; i < CharacterMessageParams.Length; i++)
            {
                if (CharacterMessageParams[i].HasDefaultValue)
                {
                    args[i] = CharacterMessageParams[i].DefaultValue;
                }
                else if (CharacterMessageParams[i].ParameterType.IsValueType)
                {
                    args[i] = Activator.CreateInstance(CharacterMessageParams[i].ParameterType);
                }
                else
                {
                    args[i] = null;
                }
            }

            CharacterMessageMethod.Invoke(character, args);
        }
    }
}
