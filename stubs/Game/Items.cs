// Stand-in for the game's Item, ItemDatabase, Spawner and SingleItemSpawner (climbing game): the level's
// item prefabs by id, and the spawners that put item objects (each with a PhotonView) into the level.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class Item : MonoBehaviour
{
    public ushort itemID;
}

/// <summary>The level's item prefabs; found by name through reflection by callers outside the game.</summary>
public class ItemDatabase : Singleton<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
    public List<Item> Objects = new List<Item>();

    /// <summary>Adds an inactive prefab object for this item name.</summary>
    internal void Register(string itemName)
    {
        GameObject prefab = new GameObject(itemName);
        prefab.SetActive(false);
        prefab.transform.SetParent(transform, false);
        Item item = prefab.AddComponent<Item>();
        item.itemID = (ushort)(Objects.Count + 1);
        prefab.AddComponent<PhotonView>();
        Objects.Add(item);
        itemLookup[item.itemID] = item;
    }

    internal Item FindByName(string itemName)
    {
        for (int i = 0; i < Objects.Count; i++)
        {
            Item item = Objects[i];
            if (item != null && string.Equals(item.gameObject.name, itemName, System.StringComparison.OrdinalIgnoreCase)) return item;
        }
        return null;
    }

    /// <summary>
    /// Makes one live item object at the position: a copy of the prefab when the database knows the
    /// name, otherwise a bare item object under that name.
    /// </summary>
    internal static PhotonView SpawnItemObject(string itemName, Vector3 position)
    {
        ItemDatabase db = Instance;
        Item prefab = db != null ? db.FindByName(itemName) : null;
        GameObject go;
        if (prefab != null)
        {
            go = Instantiate(prefab.gameObject, position, Quaternion.identity);
            go.SetActive(true);
        }
        else
        {
            go = new GameObject(itemName);
            go.transform.position = position;
            go.AddComponent<Item>();
        }
        PhotonView view = go.GetComponent<PhotonView>();
        if (view == null) view = go.AddComponent<PhotonView>();
        view.ViewID = StandInGame.NextViewId();
        return view;
    }
}

/// <summary>Spawns items at its spawn spots, one item name per spot in turn.</summary>
public class Spawner : MonoBehaviour
{
    /// <summary>The item names this spawner hands out.</summary>
    public List<string> items = new List<string>();
    public List<Transform> spawnSpots = new List<Transform>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> TrySpawnItems()
    {
        if (!MaySpawn()) return new List<PhotonView>();
        List<Transform> spots = new List<Transform>();
        for (int i = 0; i < spawnSpots.Count; i++) if (spawnSpots[i] != null) spots.Add(spawnSpots[i]);
        if (spots.Count == 0) spots.Add(transform);
        return SpawnItems(spots);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> SpawnItems(List<Transform> spots)
    {
        List<PhotonView> spawned = new List<PhotonView>();
        if (spots == null || items.Count == 0) return spawned;
        for (int i = 0; i < spots.Count; i++)
        {
            if (spots[i] == null) continue;
            string itemName = items[i % items.Count];
            if (string.IsNullOrEmpty(itemName)) continue;
            spawned.Add(ItemDatabase.SpawnItemObject(itemName, spots[i].position));
            Debug.Log("[Game] spawned item " + itemName + " at " + spots[i].position);
        }
        return spawned;
    }

    /// <summary>Only the room's master client (or an offline game) spawns items.</summary>
    internal static bool MaySpawn()
    {
        try
        {
            return !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;
        }
        catch
        {
            return true;
        }
    }
}

/// <summary>Spawns one item at its own position.</summary>
public class SingleItemSpawner : MonoBehaviour
{
    public string itemName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> TrySpawnItems()
    {
        List<PhotonView> spawned = new List<PhotonView>();
        if (string.IsNullOrEmpty(itemName) || !Spawner.MaySpawn()) return spawned;
        spawned.Add(ItemDatabase.SpawnItemObject(itemName, transform.position));
        Debug.Log("[Game] spawned item " + itemName + " at " + transform.position);
        return spawned;
    }
}
