// Stand-in for the game's own classes, which are not served: the player, items, inventory and the
// routed RPC. There are no other players here, so a sent RPC is one console line, and the host
// hands in what another player sent.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    // Non-public, as in the game: the plug-in reads them by reflection.
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    // The right hand, or the left when the right is taken.
    public void EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem == null) m_rightItem = item;
        else m_leftItem = item;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object[]>> handlers = new Dictionary<string, Action<long, object[]>>();

    public void Register<T>(string name, Action<long, T> handler)
    {
        handlers[name] = (sender, args) => handler(sender, (T)args[0]);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Console.WriteLine($"RPC {methodName} to {targetPeerID}: {string.Join(", ", parameters)}");
    }

    // An RPC that another player sent; one with no handler registered is dropped.
    public void Receive(long sender, string methodName, params object[] parameters)
    {
        if (handlers.TryGetValue(methodName, out Action<long, object[]> handler)) handler(sender, parameters);
    }
}
