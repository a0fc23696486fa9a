/*
 * Maps prefabs to ids, where an id is the prefab's index in registration order, and makes copies
 * from an id. InstantiatePrefab returns null for an unknown id; otherwise it copies the prefab,
 * lets its NetworkComponents read creation parameters, and then activates the copy.
 */
using System.Collections.Generic;
using LiteNetLib.Utils;
using UnityEngine;

public class NetworkPrefabs
{
    public delegate void SerializeGenerated(NetDataWriter writer);

    private readonly List<GameObject> prefabs = new List<GameObject>();

    public int RegisterPrefab(GameObject prefab)
    {
        prefabs.Add(prefab);
        return prefabs.Count - 1;
    }

    public bool IsValid(int prefabId)
    {
        return prefabId >= 0 && prefabId < prefabs.Count && prefabs[prefabId] != null;
    }

    public string GetName(int prefabId)
    {
        return IsValid(prefabId) ? prefabs[prefabId].name : "<invalid>";
    }

    public int GetPrefabId(GameObject prefab)
    {
        // IndexOf gives -1 for a prefab that was never registered, and the first id for one
        // registered twice.
        return prefabs.IndexOf(prefab);
    }

    public GameObject InstantiatePrefab(int prefabId, Vector3 position, Quaternion rotation, Transform parent)
    {
        return InstantiatePrefab(prefabId, position, rotation, null, parent);
    }

    public GameObject InstantiatePrefab(int prefabId, Vector3 position, Quaternion rotation, NetDataReader parameters, Transform parent)
    {
        if (!IsValid(prefabId))
        {
            return null;
        }

        // A prefab kept inactive gives an inactive copy: its components get their parameters before Awake
        GameObject gameObject = Object.Instantiate(prefabs[prefabId], position, rotation, parent);
        if (parameters != null)
        {
            // Inactive children are included. All components read in turn from one reader, so the
            // writer must have put their parameters in this same order.
            foreach (var networkComponent in gameObject.GetComponentsInChildren<NetworkComponent>(true))
            {
                networkComponent.DeserializeGenerated(parameters);
            }
        }

        gameObject.SetActive(true);
        return gameObject;
    }
}
