// Plays the host's part: loads the plug-in as BepInEx and Unity do, with the rules file's text as the
// server's Drops/Overrides, then runs a server session and a client session and kills each mob once.
using BepInEx;
using Jotunn.Managers;
using RenneNor;
using UnityEngine;

// The folder is created before the plug-in wakes, because the item prefab reference file is
// written under Paths.ConfigPath when a session starts.
Paths.ConfigPath = Directory.CreateDirectory(Path.Combine("BepInEx", "config")).FullName;
var loader = new GameObject("BepInEx_Manager");
var plugin = loader.AddComponent<Plugin>();
// AddComponent in the stub runs no Awake, so it is sent here the way Unity would send it.
loader.SendMessage("Awake");
// Bind returns any entry already bound under the same section and key, so the text of the file
// named by args[0] becomes the plug-in's rules.
plugin.Config.Bind("Drops", "Overrides", string.Empty).Value = File.ReadAllText(args[0]);

var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
foreach (var (prefab, name) in new[] { ("Coins", "<color=yellow>Coins</color>"), ("LeatherScraps", "Leather scraps"),
    ("RawMeat", "Boar meat"), ("DeerHide", "Deer hide"), ("TrophyBoar", "Boar trophy"), ("Amber", "Amber"), ("Resin", "Resin") })
{
    var item = new GameObject(prefab);
    item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
    scene.m_prefabs.Add(item);
}
// Boar has no ItemDrop, so the reference file leaves it out.
scene.m_prefabs.Add(new GameObject("Boar"));

var mobs = new[]
{
    Mob("Boar", ("LeatherScraps", 1, 2, 1f), ("RawMeat", 1, 1, 1f), ("TrophyBoar", 1, 1, 0.1f)),
    Mob("Deer", ("DeerHide", 1, 2, 1f), ("RawMeat", 1, 2, 1f)),
    Mob("Greydwarf", ("Resin", 1, 3, 1f), ("Amber", 1, 1, 0.5f))
};
RunSession(server: true);
RunSession(server: false);
loader.SendMessage("OnDestroy");

// Names get "(Clone)" like spawned mobs. A drop prefab that is not in the scene gives a null
// m_prefab, which GenerateDropList skips.
CharacterDrop Mob(string name, params (string Prefab, int Min, int Max, float Chance)[] drops)
{
    var mob = new GameObject(name + "(Clone)").AddComponent<CharacterDrop>();
    foreach (var drop in drops)
    {
        mob.m_drops.Add(new CharacterDrop.Drop { m_prefab = scene.GetPrefab(drop.Prefab), m_amountMin = drop.Min, m_amountMax = drop.Max, m_chance = drop.Chance });
    }
    return mob;
}

void RunSession(bool server)
{
    Console.WriteLine(server ? "== Server session ==" : "== Client session ==");
    ZNet.m_isServer = server;
    var session = new GameObject("_ZNet");
    session.AddComponent<ZNet>();
    session.SendMessage("Awake");
    scene.gameObject.SendMessage("Awake");
    // A server loads its rules when the scene wakes, but a client loads them only when
    // synchronization is raised.
    if (!server) SynchronizationManager.RaiseConfigurationSynchronized();
    foreach (var mob in mobs)
    {
        Console.WriteLine(mob.gameObject.name + " dropped: " + string.Join(", ", mob.GenerateDropList().Select(drop => drop.Key.name + " x" + drop.Value)));
    }
    session.SendMessage("OnDestroy");
}
