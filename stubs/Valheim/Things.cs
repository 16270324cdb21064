// Stand-in for Valheim (the game, host, not rebuilt): the components on prefabs - items, pickables, chests, deposits, spawners, locations, portals, ObjectDB.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB s_instance;
    public static ObjectDB instance => s_instance;

    public List<GameObject> m_items = new();

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item != null && item.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(item => item != null && item.name.GetStableHashCode() == hash);
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_variant;
        public GameObject m_dropPrefab;

        /// <summary>
        /// A variant past either end takes the nearest icon here, and an empty icon array gives
        /// null; the game indexes m_icons by m_variant directly, which throws when it is out of
        /// range.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
    }

    public ItemData m_itemData = new();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    public string m_name;

    public Inventory(string name) { m_name = name; }

    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    /// <summary>
    /// Always succeeds in this stub: each call adds a separate entry, with no grid, no stacking
    /// onto equal items and no capacity check, whereas the game's inventory can refuse an item when
    /// it is full.
    /// </summary>
    public bool AddItem(GameObject prefab, int amount = 1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        var item = new ItemDrop.ItemData { m_shared = drop != null ? drop.m_itemData.m_shared : new ItemDrop.ItemData.SharedData { m_name = prefab?.name ?? "" },
            m_stack = amount, m_dropPrefab = prefab };
        m_inventory.Add(item);
        return true;
    }

    public void RemoveAll() => m_inventory.Clear();
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name);
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;

    private ZNetView m_nview;
    private ZDO Zdo => (m_nview != null ? m_nview : m_nview = GetComponent<ZNetView>())?.GetZDO();

    public bool IsPicked() => Zdo != null && Zdo.GetBool(ZDOVars.s_picked);

    // Marks the ZDO picked (with the time) or grown back, as the game does.
    public void SetPicked(bool picked)
    {
        ZDO zdo = Zdo;
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_picked, picked);
        if (picked && ZNet.instance != null) zdo.Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
    }

    // A player picks it: one that grows back is marked picked, one that does not is gone from the world.
    public bool Pick()
    {
        // Only the ZDO changes here; no item is dropped or handed to the player, unlike the game's
        // pickable.
        if (Zdo == null || IsPicked()) return false;
        if (m_respawnTimeMinutes > 0f) SetPicked(true);
        else if (ZNetScene.instance != null) ZNetScene.instance.Despawn(gameObject);
        return true;
    }

    private void Update()
    {
        ZDO zdo = Zdo;
        if (zdo == null || m_respawnTimeMinutes <= 0f || ZNet.instance == null || !zdo.GetBool(ZDOVars.s_picked)) return;
        long picked = zdo.GetLong(ZDOVars.s_pickedTime);
        if (ZNet.instance.GetTime().Ticks - picked >= TimeSpan.FromMinutes(m_respawnTimeMinutes).Ticks) SetPicked(false);
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new();
}

public class MineRock : MonoBehaviour
{
    public string m_name = "";
    public DropTable m_dropItems = new();
}

public class MineRock5 : MonoBehaviour
{
    public string m_name = "";
    public DropTable m_dropItems = new();
}

public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDestroyed;
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new();
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
}

public class TombStone : MonoBehaviour { }

public class Beehive : MonoBehaviour
{
    public string m_name = "";
}

public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
    }

    public List<SpawnData> m_prefabs = new();
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }

    public List<SpawnSystemList> m_spawnLists = new();
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new();
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new();
}

// A placed location's object; registers itself while it exists.
public class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new();
    public float m_exteriorRadius = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_allLocations.Add(this);
    }

    private void OnDestroy() => s_allLocations.Remove(this);
}

public class TeleportWorld : MonoBehaviour
{
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private ZDO Zdo => (m_nview != null ? m_nview : m_nview = GetComponent<ZNetView>())?.GetZDO();

    public string GetText() => Zdo?.GetString(ZDOVars.s_tag, "") ?? "";
    public void SetText(string text) => Zdo?.Set(ZDOVars.s_tag, text ?? "");
}

// An area with effects (a workbench's base, a fire's heat); a sphere of m_radius here.
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64,
        PrivateProperty = 128
    }

    public static readonly List<EffectArea> s_allAreas = new();
    public Type m_type = Type.PlayerBase;
    public float m_radius = 20f;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
            if (area != null && area.isActiveAndEnabled && (area.m_type & type) != 0
                && Vector3.Distance(area.transform.position, p) <= area.m_radius + radius)
                return area;
        return null;
    }
}
