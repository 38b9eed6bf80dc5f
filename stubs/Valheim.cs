/*
 * Stand-in for Valheim's game code (assembly_valheim), which cannot be had here. Its types sit in
 * the global namespace, as the game has them, with only the members that src/, example/ and tests/
 * call. The methods that src/ patches by name are marked NoInlining so a patch always takes hold.
 * There is one peer, the owner of every valid object, and no network: a ZDO holds only a piece's
 * creator. VanillaPrefabs.Load is the host's part: it builds the vanilla prefabs the plug-in and
 * the example ask for as blank placeholders (box meshes, no art).
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public long m_creator;
}

public class ZNetView : MonoBehaviour
{
    // Set while the game instantiates a placement ghost, so that the ghost never registers.
    public static bool m_forceDisableInit;
    // Set by the world loader just before it instantiates a saved object.
    public static ZDO m_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit)
        {
            return;
        }
        m_zdo = m_initZDO ?? new ZDO();
        m_initZDO = null;
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid();
    public ZDO GetZDO() => m_zdo;
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public float m_walkSpeed = 1.5f;
    public float m_runSpeed = 4f;
    public float m_health = 25f;
    public Character m_rider;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected BaseAI m_baseAI;
    private bool m_tamed;
    private Vector3 m_moveDir;
    private bool m_run;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        s_characters.Add(this);
    }

    // The game's own start-up work has no counterpart here; the method is kept for its patch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_health <= 0f;
    public void SetHealth(float health) => m_health = health;
    public bool IsTamed() => m_tamed;
    public bool HaveRider() => m_rider != null;
    public BaseAI GetBaseAI() => m_baseAI;
    public CapsuleCollider GetCollider() => m_collider;
    public float GetRadius() => m_collider.radius;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    // With a single peer the RPC lands here at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTamed(bool tamed) => RPC_SetTamed(0L, tamed);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTamed(long sender, bool tamed) => m_tamed = tamed;

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    private void FixedUpdate() => CustomFixedUpdate(Time.deltaTime);

    /// <summary>
    /// Moves the character along its move direction for one step. Nothing integrates the body, so
    /// the step sets its velocity and moves the transform itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        Vector3 velocity = m_moveDir * (m_run ? m_runSpeed : m_walkSpeed);
        if (m_body != null)
        {
            m_body.linearVelocity = velocity;
        }
        transform.position = transform.position + velocity * fixedDeltaTime;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public ItemDrop.ItemData m_rightItem;
    // The game rebuilds the recipes the player knows from the inventory, which the stand-in lacks,
    // so it counts the rebuilds.
    public int m_knownRecipesUpdates;
    private long m_playerID;
    private GameObject m_buildPiece;
    private GameObject m_placementGhost;

    protected override void Awake()
    {
        base.Awake();
        m_playerID = GetInstanceID();
    }

    public long GetPlayerID() => m_playerID;
    public override bool IsPlayer() => true;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
    }

    private void UpdateKnownRecipesList() => m_knownRecipesUpdates++;

    /// <summary>
    /// Selects a piece to build and makes its ghost. The ghost is instantiated with
    /// m_forceDisableInit set, so its ZNetView is not valid.
    /// </summary>
    public GameObject SetupPlacementGhost(GameObject piecePrefab)
    {
        Destroy(m_placementGhost);
        m_buildPiece = piecePrefab;
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Instantiate(piecePrefab);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        return m_placementGhost;
    }

    /// <summary>
    /// Builds the selected piece where its ghost stands; the creator is set right after.
    /// </summary>
    public GameObject PlacePiece()
    {
        Transform ghost = m_placementGhost.transform;
        GameObject placed = Instantiate(m_buildPiece, ghost.position, ghost.rotation);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        return placed;
    }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;
    protected float m_randomMoveUpdateTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public bool HaveRider() => m_character != null && m_character.HaveRider();

    /// <summary>
    /// Heads for the point on the ground; gives true and stops once within dist of it.
    /// </summary>
    public bool MoveTo(Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        if (delta.magnitude <= dist)
        {
            m_character.SetMoveDir(Vector3.zero);
            return true;
        }
        MoveTowards(delta.normalized, run);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveTowards(Vector3 dir, bool run)
    {
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
    }
}

public class MonsterAI : BaseAI
{
    private GameObject m_follow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFollowTarget(GameObject go) => m_follow = go;

    public GameObject GetFollowTarget() => m_follow;
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name;
    public string m_description;
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_primaryTarget;
    public bool m_randomTarget;
    public bool m_targetNonPlayerBuilt = true;
    public bool m_groundOnly;
    public bool m_groundPiece;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_allowedInDeepSnow;

    public void SetCreator(long uid) => GetComponent<ZNetView>().GetZDO().m_creator = uid;

    public long GetCreator()
    {
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        return zdo != null ? zdo.m_creator : 0L;
    }
}

public class WearNTear : MonoBehaviour
{
    public bool m_noRoofWear;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public MeshRenderer m_snow;
    public MeshRenderer m_snowWorn;
    public MeshRenderer m_snowBroken;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name;
}

public class PrivateArea : MonoBehaviour
{
    public GameObject m_connectEffect;
}

public class MessageHud
{
    public enum MessageType
    {
        Center = 2,
    }

    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    public void ShowMessage(MessageType type, string text) => m_messages.Add($"{type}: {text}");
}

public class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p.name == name);
}

public class ZNetScene
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

/// <summary>
/// The host's part: the vanilla prefabs, kept under an inactive root as prefab assets are, so
/// none of them wakes.
/// </summary>
public static class VanillaPrefabs
{
    public static void Load()
    {
        var root = new GameObject("_VanillaPrefabs");
        root.SetActive(false);
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        MessageHud.instance = new MessageHud();

        GameObject pole = Prefab(root, "wood_pole2", typeof(ZNetView), typeof(Piece), typeof(WearNTear));
        pole.GetComponent<Piece>().m_icon = new Sprite { name = "wood_pole2 icon" };
        var wnt = pole.GetComponent<WearNTear>();
        wnt.m_new = Box(pole, "new", true);
        wnt.m_worn = Box(pole, "worn", false);
        wnt.m_broken = Box(pole, "broken", false);
        for (int end = -1; end <= 1; end += 2)
        {
            var snap = new GameObject("_snappoint") { tag = "snappoint" };
            snap.transform.SetParent(pole.transform, false);
            snap.transform.localPosition = new Vector3(0f, end, 0f);
            snap.SetActive(false);
        }

        GameObject guard = Prefab(root, "guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea));
        GameObject connect = Prefab(root, "vfx_guardstone_connect", typeof(LineRenderer));
        connect.GetComponent<LineRenderer>().sharedMaterial = new Material(Shader.Find("Legacy Shaders/Particles/Additive"));
        guard.GetComponent<PrivateArea>().m_connectEffect = connect;

        Prefab(root, "Boar", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Character), typeof(MonsterAI));
        Prefab(root, "Player", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Player));

        foreach (string item in new[] { "ElderBark", "Pukeberries", "Wood", "Resin", "Hammer" })
        {
            GameObject prefab = Prefab(root, item, typeof(ItemDrop));
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + item.ToLowerInvariant();
            ObjectDB.instance.m_items.Add(prefab);
        }
        foreach (string station in new[] { "piece_workbench", "piece_stonecutter", "forge" })
        {
            Prefab(root, station, typeof(ZNetView), typeof(Piece), typeof(CraftingStation)).GetComponent<CraftingStation>().m_name = "$" + station;
        }
    }

    private static GameObject Prefab(GameObject root, string name, params System.Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        foreach (System.Type type in components)
        {
            go.AddComponent(type);
        }
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }

    /// <summary>
    /// A 2 m pole, 0.2 m thick, centred on its parent's pivot, with a box mesh and collider.
    /// </summary>
    private static GameObject Box(GameObject parent, string name, bool active)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        var size = new Vector3(0.2f, 2f, 0.2f);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        go.AddComponent<BoxCollider>().size = size;
        go.SetActive(active);
        return go;
    }
}
