// Stand-in for the game's item classes (global namespace): ItemInfo, WeaponInfo, Item, Weapon,
// ItemsManager (item infos, icon sprites, creating items from their prefabs), InventoryBackpack
// (weight limits) and PlayerArmorModule with its four limb armor slots.
using System.Collections.Generic;
using Enums;
using UnityEngine;

public class ItemInfo
{
    public ItemID m_ID;
    public ItemType m_Type;
    public float m_Mass;
    public bool m_CanBeAddedToInventory = true;
    public string m_IconName;

    public float GetMass() => m_Mass;
    public bool IsArmor() => m_Type == ItemType.Armor;
    public string GetNameToDisplayLocalized() => GreenHellGame.Instance.GetLocalization().Get(m_ID.ToString(), true);
}

public class WeaponInfo : ItemInfo
{
    public float m_PlayerDamage;
    public DamageType m_DamageType;
}

public class Item : MonoBehaviour
{
    public ItemInfo m_Info;
    public Being m_Thrower;
    public void StaticPhxRequestReset() { } // no physics in the stand-in world
}

public class Weapon : Item
{
    public DamageType GetDamageType() => ((WeaponInfo)m_Info).m_DamageType;
}

public class ItemsManager : MonoBehaviour
{
    static ItemsManager s_Instance;
    public Dictionary<string, Sprite> m_ItemIconsSprites = new Dictionary<string, Sprite>();
    private readonly Dictionary<ItemID, ItemInfo> m_Infos = new Dictionary<ItemID, ItemInfo>();

    void Awake() { s_Instance = this; }
    public static ItemsManager Get() => s_Instance;
    internal void AddInfo(ItemInfo info) => m_Infos[info.m_ID] = info;
    public Dictionary<ItemID, ItemInfo> GetAllInfos() => m_Infos;
    public ItemInfo GetInfo(ItemID item_id) => m_Infos.TryGetValue(item_id, out ItemInfo info) ? info : null;

    // A registered item lies in the world; an unregistered one is about to go to a slot or the backpack.
    public Item CreateItem(ItemID item_id, bool im_register, Vector3 pos, Quaternion rot, bool from_save)
    {
        GameObject prefab = GreenHellGame.Instance.GetPrefab(item_id.ToString());
        GameObject go = prefab != null ? Object.Instantiate(prefab, pos, rot) : new GameObject(item_id.ToString());
        go.name = item_id.ToString();
        Item item = go.GetComponent<Item>() ?? go.AddComponent<Item>();
        item.m_Info = GetInfo(item_id);
        if (im_register) GameLog.Line($"{item_id} dropped in the world at {pos}");
        return item;
    }
}

public class InventoryBackpack : MonoBehaviour
{
    static InventoryBackpack s_Instance;
    public float m_MaxWeight = 50f, m_CurrentWeight;
    private float m_CriticalWeight = 45f, m_OverloadWeight = 35f;
    public readonly List<Item> m_Items = new List<Item>();

    void Awake() { s_Instance = this; }
    public static InventoryBackpack Get() => s_Instance;

    public void CalculateCurrentWeight()
    {
        m_CurrentWeight = 0f;
        foreach (Item item in m_Items) m_CurrentWeight += item.m_Info?.GetMass() ?? 0f;
    }

    internal void InsertItem(Item item)
    {
        item.gameObject.SetActive(false);
        item.transform.SetParent(transform, false);
        m_Items.Add(item);
        CalculateCurrentWeight();
        GameLog.Line($"backpack: +{item.name} ({m_CurrentWeight:0.##}/{m_MaxWeight:0.##} kg)");
    }
}

public class PlayerArmorModule : MonoBehaviour
{
    static PlayerArmorModule s_Instance;
    private readonly Dictionary<Limb, ArmorData> m_Data = new Dictionary<Limb, ArmorData>();

    void Awake()
    {
        s_Instance = this;
        foreach (Limb limb in new[] { Limb.LArm, Limb.RArm, Limb.LLeg, Limb.RLeg })
            m_Data[limb] = new ArmorData { m_Slot = new ArmorSlot(limb, this) };
    }

    public static PlayerArmorModule Get() => s_Instance;
    public ArmorData GetArmorData(Limb limb) => m_Data.TryGetValue(limb, out ArmorData data) ? data : null;
}

public class ArmorData
{
    public ArmorSlot m_Slot;
}

public class ArmorSlot
{
    public Item m_Item;
    readonly Limb limb;
    readonly PlayerArmorModule owner;

    internal ArmorSlot(Limb limb, PlayerArmorModule owner) { this.limb = limb; this.owner = owner; }

    public bool CanInsertItem(Item item) => m_Item == null && item.m_Info != null && item.m_Info.IsArmor();

    public void InsertItem(Item item)
    {
        m_Item = item;
        item.transform.SetParent(owner.transform, false);
        GameLog.Line($"armor {item.name} put on {limb}");
    }
}
