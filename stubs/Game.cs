// Stand-in for the game's own types: the session (ZNet), the prefab registry (ZNetScene), items and a
// mob's drop table, which rolls each entry's chance and amount. Patched methods are never inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_isServer;

    public bool IsServer() => m_isServer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    /// <summary>
    /// This stub rolls only the chance and the amount range and ignores m_onePerPlayer,
    /// m_levelMultiplier and m_dontScale, whereas Valheim scales amounts with the mob's level when
    /// m_levelMultiplier is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        foreach (var drop in m_drops)
        {
            if (drop.m_prefab == null || Random.Shared.NextDouble() >= drop.m_chance) continue;
            result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, Random.Shared.Next(drop.m_amountMin, drop.m_amountMax + 1)));
        }
        return result;
    }
}
