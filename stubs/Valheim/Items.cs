// Stand-in for Valheim's game assembly (assembly_valheim): ItemDrop (ItemData, SharedData, ItemType),
// Inventory and VisEquipment (the visible copies of a character's equipped items).
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Ammo }

        // Shared by every instance of one item kind. An attack of type None counts as missing.
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };
            public string m_ammoType = "";
            public int m_maxStackSize = 1;
        }

        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    // HOST: adds `stack` of the prefab's item (split into stacks of at most m_maxStackSize); returns the first stack.
    public ItemDrop.ItemData AddItem(GameObject prefab, int stack)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop || stack <= 0) return null;
        ItemDrop.ItemData first = null;
        for (int left = stack; left > 0;)
        {
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            left -= item.m_stack;
            m_inventory.Add(item);
            if (first == null) first = item;
        }
        return first;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    // Total stack of the items with that shared name or drop prefab name.
    public int CountItems(string name)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name || (item.m_dropPrefab && item.m_dropPrefab.name == name)) count += item.m_stack;
        return count;
    }
}

public class VisEquipment : MonoBehaviour
{
    private GameObject m_rightItemInstance, m_leftItemInstance;

    // Shows the item in a hand: a script-less copy of its drop prefab's "attach" child (or of the prefab).
    internal void SetItem(bool left, ItemDrop.ItemData item)
    {
        var old = left ? m_leftItemInstance : m_rightItemInstance;
        if (old) Destroy(old);
        var copy = item != null && item.m_dropPrefab ? Attach(item.m_dropPrefab, left) : null;
        if (left) m_leftItemInstance = copy; else m_rightItemInstance = copy;
    }

    private GameObject Attach(GameObject prefab, bool left)
    {
        var attach = prefab.transform.Find("attach");
        var source = attach ? attach.gameObject : prefab;
        // Copied under an inactive holder so no script wakes; scripts and colliders are removed.
        var staging = new GameObject("VisEquipmentStaging");
        staging.SetActive(false);
        var copy = Instantiate(source, staging.transform, false);
        foreach (var script in copy.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(script);
        foreach (var collider in copy.GetComponentsInChildren<Collider>(true)) DestroyImmediate(collider);
        copy.SetActive(true);
        copy.transform.SetParent(transform, false);
        copy.transform.localPosition = new Vector3(left ? -.35f : .35f, 1.2f, .3f);
        copy.transform.localRotation = Quaternion.identity;
        DestroyImmediate(staging);
        return copy;
    }
}
