/*
 * Stand-in for the host game (global namespace): characters and players with health, inventory and
 * skills, the game with its profile and respawn, graves (TombStone) and containers, items, the
 * object database with recipes and crafting stations, the ground, input, chat and console focus,
 * localisation, the camera's mouse capture and the stable string hash. It is not the game; each
 * method does the plain thing its name says. The methods that the plug-in patches are real,
 * not inlined, and take their parameters in the order the patches read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public interface Hoverable { string GetHoverText(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); }

public class Character : MonoBehaviour
{
    public float m_health = 100;
    protected bool m_dead;
    public float GetMaxHealth() => m_health;
    public float GetHealth() => GetComponent<ZNetView>()?.GetZDO()?.GetFloat(ZDOVars.s_health, m_health) ?? m_health;
    public void SetHealth(float health) => GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_health, Math.Clamp(health, 0, m_health));
    public bool IsDead() => m_dead;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new();
    public Inventory GetInventory() => m_inventory;
}

public sealed class Ragdoll : MonoBehaviour { }

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> players = new();
    public readonly Dictionary<string, string> m_customData = new();
    readonly RaycastHit[] m_raycastHoverHits = new RaycastHit[32];
    public Vector3 m_lookDir = Vector3.forward;
    readonly Skills skills = new();
    Ragdoll ragdoll;
    long playerID;
    string playerName = "";

    void Awake() => players.Add(this);
    void OnDestroy() => players.Remove(this);
    public static Player GetPlayer(long id) => players.FirstOrDefault(p => p && p.GetPlayerID() == id);
    public static List<Player> GetAllPlayers() => players;

    /// <summary>Names the body and writes its id on its ZDO, as the game does when it spawns one.</summary>
    public void SetPlayerID(long id, string name)
    {
        playerID = id; playerName = name;
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        zdo?.Set(ZDOVars.s_playerID, id); zdo?.Set(ZDOVars.s_playerName, name);
    }
    /// <summary>The id on the body's ZDO, so another session's body answers with its own.</summary>
    public long GetPlayerID() => GetComponent<ZNetView>()?.GetZDO()?.GetLong(ZDOVars.s_playerID, playerID) ?? playerID;
    public string GetPlayerName() => playerName;
    public Skills GetSkills() => skills;
    public Ragdoll GetRagdoll() => ragdoll;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;

    /// <summary>
    /// The player dies: the dead flag and zero health go on its ZDO, a ragdoll lies at the body, a
    /// grave set up for the player takes a non-empty inventory, skills drop, then the game asks for
    /// a respawn.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_dead = true;
        SetHealth(0);
        GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_dead, true);
        ragdoll = new GameObject("player_ragdoll", typeof(Ragdoll), typeof(Collider)).GetComponent<Ragdoll>();
        ragdoll.transform.position = transform.position;
        if (m_inventory.NrOfItems() > 0)
        {
            GameObject grave = Instantiate(ZNetScene.instance.GetPrefab("Player_tombstone"), GetCenterPoint(), transform.rotation);
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) grave.GetComponent<Container>().GetInventory().AddItem(item);
            m_inventory.GetAllItems().Clear();
            grave.GetComponent<TombStone>().Setup(GetPlayerName(), GetPlayerID());
        }
        skills.OnDeath();
        Game.instance?.RequestRespawn(10, true);
    }

    /// <summary>The local, living player's Use key interacts with what it aims at; AltPlace held makes it the alternate use.</summary>
    void Update()
    {
        if (this != m_localPlayer || IsDead() || !ZInput.GetButtonDown("Use")) return;
        FindHoverObject(out GameObject hover, out _);
        if (hover) hover.GetComponentInParent<Interactable>()?.Interact(this, false, ZInput.GetButton("AltPlace"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(float damage) => SetHealth(GetHealth() - damage);

    /// <summary>
    /// Casts from the eye along the look direction and takes the nearest hit but the player's own:
    /// its hoverable or interactable object, if it has one, so a nearer body hides what lies behind.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null; hoverCreature = null;
        int count = Physics.RaycastNonAlloc(new Ray(GetEyePoint(), m_lookDir), m_raycastHoverHits, 50f, Physics.DefaultRaycastLayers);
        for (int i = 0; i < count; i++)
        {
            Collider collider = m_raycastHoverHits[i].collider;
            if (!collider || collider.GetComponentInParent<Player>() == this) continue;
            Component target = collider.GetComponentInParent<Hoverable>() as Component ?? collider.GetComponentInParent<Interactable>() as Component;
            hover = target ? target.gameObject : null;
            hoverCreature = collider.GetComponentInParent<Character>();
            return;
        }
    }
}

public sealed class PlayerProfile
{
    readonly long playerID;
    readonly string name;
    public PlayerProfile(long playerID, string name) { this.playerID = playerID; this.name = name; }
    public long GetPlayerID() => playerID;
    public string GetName() => name;
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile;

    void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestRespawn(float delay, bool afterDeath) => Invoke("_RequestRespawn", delay);

    /// <summary>Spawns at the point FindSpawnPoint gives, or tries again on the next frame.</summary>
    void _RequestRespawn()
    {
        if (FindSpawnPoint(out Vector3 point, out _, Time.deltaTime)) SpawnPlayer(point);
        else Invoke("_RequestRespawn", 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        point = Vector3.zero; usedLogoutPoint = false;
        return true;
    }

    /// <summary>A new living player with a new ZDO and this game's profile, at the point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Player SpawnPlayer(Vector3 point)
    {
        // The skills stay with the profile, as they were when the last body was left.
        ZPackage skills = new();
        if (Player.m_localPlayer) { Player.m_localPlayer.GetSkills().Save(skills); ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject); }
        Player player = Instantiate(ZNetScene.instance.GetPrefab("player"), point, Quaternion.identity).GetComponent<Player>();
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        if (skills.Size() > 0) { skills.SetPos(0); player.GetSkills().Load(skills); }
        player.SetHealth(player.GetMaxHealth());
        return Player.m_localPlayer = player;
    }
}

public sealed class Skills
{
    readonly Dictionary<string, float> levels = new();
    public float GetSkillLevel(string skill) => levels.TryGetValue(skill, out float level) ? level : 0;
    public void SetSkillLevel(string skill, float level) => levels[skill] = level;
    /// <summary>Death costs a twentieth of every level.</summary>
    public void OnDeath() { foreach (string skill in levels.Keys.ToArray()) levels[skill] *= 0.95f; }
    public void Save(ZPackage package)
    {
        package.Write(levels.Count);
        foreach (var (skill, level) in levels) { package.Write(skill); package.Write(level); }
    }
    public void Load(ZPackage package)
    {
        levels.Clear();
        for (int n = package.ReadInt(); n > 0; n--) levels[package.ReadString()] = package.ReadSingle();
    }
}

public sealed class ItemDrop : MonoBehaviour
{
    public sealed class ItemData
    {
        public sealed class SharedData
        {
            public string m_name = "", m_description = "";
            public int m_maxStackSize = 1;
            public float m_weight = 1;
            public Sprite[] m_icons = [];
            public SharedData Clone() => (SharedData)MemberwiseClone();
        }

        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new();
        public ItemData Clone() { ItemData copy = (ItemData)MemberwiseClone(); copy.m_shared = m_shared.Clone(); return copy; }
    }

    public ItemData m_itemData = new();
    internal override Component Clone() { ItemDrop copy = (ItemDrop)base.Clone(); copy.m_itemData = m_itemData.Clone(); return copy; }
}

public sealed class Inventory
{
    readonly List<ItemDrop.ItemData> items = new();
    public int NrOfItems() => items.Count;
    public List<ItemDrop.ItemData> GetAllItems() => items;
    public void AddItem(ItemDrop.ItemData item) => items.Add(item);
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!items.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) items.Remove(item);
        return true;
    }
}

public sealed class Container : MonoBehaviour
{
    public bool m_autoDestroyEmpty = true;
    public bool m_inUse;
    readonly Inventory inventory = new();
    public Inventory GetInventory() => inventory;
    public bool IsInUse() => m_inUse;

    /// <summary>Only the grave's owner may open it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID)
    {
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        return zdo == null || zdo.GetLong(ZDOVars.s_owner, 0) == 0 || zdo.GetLong(ZDOVars.s_owner, 0) == playerID;
    }

    /// <summary>Moves every item into the taker's inventory.</summary>
    public bool TakeAll(Humanoid taker)
    {
        if (inventory.NrOfItems() == 0) return false;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems()) taker.GetInventory().AddItem(item);
        inventory.GetAllItems().Clear();
        return true;
    }
}

public sealed class TombStone : MonoBehaviour, Hoverable, Interactable
{
    void Update() => UpdateDespawn();

    /// <summary>Stores the owner's name and id on the grave's ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_ownerName, ownerName);
        zdo.Set(ZDOVars.s_owner, ownerUID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string owner = GetComponent<ZNetView>()?.GetZDO()?.GetString(ZDOVars.s_ownerName, "") ?? "";
        return Localization.instance.Localize(owner + "\n[<color=yellow><b>$KEY_Use</b></color>] Open");
    }

    /// <summary>A plain press opens the container for its owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Container container = GetComponent<Container>();
        if (hold || !(user is Player player) || !container.CheckAccess(player.GetPlayerID())) return false;
        container.m_inUse = true;
        return true;
    }

    /// <summary>An empty grave is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDespawn()
    {
        if (GetComponent<Container>().GetInventory().NrOfItems() == 0 && GetComponent<ZNetView>().IsOwner())
            ZNetScene.instance.Destroy(gameObject);
    }
}

public sealed class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public sealed class Recipe : UnityEngine.Object
{
    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount, m_amountPerLevel;
        public bool m_recover;
    }

    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Requirement[] m_resources = [];
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new();
    public readonly List<Recipe> m_recipes = new();
    public Dictionary<int, GameObject> m_itemByHash = new();

    void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;

    /// <summary>Rebuilds the name-hash table from the item list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash = new();
        foreach (GameObject item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item;
    }
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    void Awake() => instance = this;
    /// <summary>The world is flat at height 0.</summary>
    public bool FindFloor(Vector3 point, out float height) { height = 0; return true; }
}

public static class ZInput
{
    static readonly HashSet<string> held = new(), down = new();
    /// <summary>Presses a button for the next frame; it is released when the frame ends.</summary>
    public static void Press(string button) { held.Add(button); down.Add(button); }
    public static bool GetButton(string button) => held.Contains(button);
    public static bool GetButtonDown(string button) => down.Contains(button);
    public static void EndFrame() { held.Clear(); down.Clear(); }
}

public sealed class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    void Awake() => instance = this;
    public bool HasFocus() => m_focus;
}

public sealed class Console : MonoBehaviour
{
    public static Console instance;
    public static bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => m_visible;
}

public sealed class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public static bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => m_visible;
}

public sealed class GameCamera : MonoBehaviour
{
    /// <summary>The camera sits at the local player's eyes.</summary>
    void Update()
    {
        if (Player.m_localPlayer) transform.position = Player.m_localPlayer.GetEyePoint();
        UpdateMouseCapture();
    }

    /// <summary>The game holds the mouse while it is played.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public sealed class Localization
{
    public static Localization instance { get; } = new();
    static readonly Dictionary<string, string> keys = new() { ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Left Shift" };

    /// <summary>Replaces each $token with its English translation or key name; unknown tokens stay.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m =>
        keys.TryGetValue(m.Groups[1].Value, out string key) ? key
        : Jotunn.Managers.LocalizationManager.Instance.GetLocalization().TryTranslate("English", m.Groups[1].Value) ?? m.Value);
}
