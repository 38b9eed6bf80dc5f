/*
 * Stand-in for Jotunn (JotunnLib), the Valheim modding library, which cannot be had here: the
 * attributes and configs src/ uses, CustomPiece, and the managers with their events. Cloned
 * prefabs are kept under an inactive container so that none of their components wakes. The
 * renderer is not rebuilt: RenderManager gives a blank sprite. Main.StartGame and
 * SynchronizationManager.ReceiveServerConfig are the host's part, raising the events as Jotunn
 * does when the game starts and when a server sends its configuration.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        /// <summary>
        /// Raised once the vanilla prefabs exist: prefabs available, then items registered.
        /// </summary>
        public static void StartGame()
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.RaiseItemsRegistered();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod,
    }

    public enum VersionStrictness
    {
        Minor,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        // Only a server and its clients read this; the stand-in has neither.
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }

    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            Recover = recover;
        }

        public string Item { get; }
        public int Amount { get; }
        public bool Recover { get; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public bool AllowedInDungeons { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>
        /// Applies the config's name, description, icon, table and category to the piece.
        /// fixReference matters only for mock references, which the stand-in has none of.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            Piece.m_name = pieceConfig.Name;
            Piece.m_description = pieceConfig.Description;
            Piece.m_icon = pieceConfig.Icon;
            Piece.m_category = Enum.Parse<Piece.PieceCategory>(pieceConfig.Category);
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>
        /// Its own prefabs first, then the game's.
        /// </summary>
        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject prefab))
            {
                return prefab;
            }
            return ZNetScene.instance?.GetPrefab(name);
        }

        /// <summary>
        /// Copies a prefab under an inactive container, so the copy stays a prefab; a name that
        /// is taken gives null.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject basePrefab = GetPrefab(baseName);
            if (basePrefab == null || m_prefabs.ContainsKey(name))
            {
                return null;
            }
            if (m_container == null)
            {
                m_container = new GameObject("_JotunnPrefabContainer");
                m_container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(basePrefab, m_container.transform);
            clone.name = name;
            m_prefabs[name] = clone;
            return clone;
        }

        public void RemovePrefab(string name) => m_prefabs.Remove(name);
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly Dictionary<string, CustomPiece> m_pieces = new Dictionary<string, CustomPiece>();

        public bool AddPiece(CustomPiece customPiece) => m_pieces.TryAdd(customPiece.PiecePrefab.name, customPiece);
        public CustomPiece GetPiece(string name) => m_pieces.TryGetValue(name, out CustomPiece piece) ? piece : null;
        public void RemovePiece(string name) => m_pieces.Remove(name);
    }

    public static class ItemManager
    {
        public static event Action OnItemsRegistered;

        internal static void RaiseItemsRegistered() => OnItemsRegistered?.Invoke();
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>
        /// Applies the server's values to the entries, then raises the event.
        /// </summary>
        public static void ReceiveServerConfig(ConfigFile config, params (string section, string key, object value)[] values)
        {
            foreach (var (section, key, value) in values)
            {
                config[section, key].BoxedValue = value;
            }
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs());
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            public GameObject Target { get; }
            public Quaternion Rotation { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public bool UseCache { get; set; }
        }

        // Nothing draws here, so the icon is a blank sprite named after what it shows.
        public Sprite Render(RenderRequest request) => new Sprite { name = $"{request.Target.name} icon {request.Width}x{request.Height}" };
    }
}
