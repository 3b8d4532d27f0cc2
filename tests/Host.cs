/*
 * Loads the plug-in for a test and drives its sessions. The constructor captures console output,
 * points Paths.ConfigPath at a new temporary folder unless it is given one, wakes the plug-in and
 * registers four item prefabs. StartSession wakes a ZNet and, optionally, the scene. Dispose ends
 * the current session and then the plug-in before restoring the console.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneNor.Tests
{
    /// <summary>Loads the plug-in as the loader does, with a prefab registry, and unloads it when disposed.</summary>
    internal sealed class Host : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private readonly GameObject _loader = new GameObject("BepInEx_Manager");
        private readonly Plugin _plugin;

        public Host(string? configPath = null)
        {
            // Output is captured before the plug-in wakes, so every log line it writes through
            // Console ends up in Log.
            Console.SetOut(_log);
            Paths.ConfigPath = configPath ?? Directory.CreateTempSubdirectory().FullName;
            _plugin = _loader.AddComponent<Plugin>();
            _loader.SendMessage("Awake");
            Scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            foreach (var name in new[] { "Coins", "LeatherScraps", "RawMeat", "Amber" })
            {
                var prefab = new GameObject(name);
                prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
                Scene.m_prefabs.Add(prefab);
            }
        }

        public ZNetScene Scene { get; }

        public string Log => _log.ToString();

        public string Rules
        {
            set => _plugin.Config.Bind("Drops", "Overrides", string.Empty).Value = value;
        }

        /// <summary>
        /// The previous session is left running, and the new ZNet's Awake takes over ZNet.instance.
        /// Passing sceneAwake as false leaves a server without rules until the test wakes the scene
        /// itself.
        /// </summary>
        public void StartSession(bool server, bool sceneAwake = true)
        {
            ZNet.m_isServer = server;
            var session = new GameObject("_ZNet");
            session.AddComponent<ZNet>();
            session.SendMessage("Awake");
            if (sceneAwake) Scene.gameObject.SendMessage("Awake");
        }

        /// <summary>
        /// Each entry keeps the defaults, so it drops one item at chance 1. A name that is not in
        /// Scene gives a null prefab, and GenerateDropList skips it.
        /// </summary>
        public CharacterDrop Mob(string name, params string[] drops)
        {
            var mob = new GameObject(name + "(Clone)").AddComponent<CharacterDrop>();
            mob.m_drops.AddRange(drops.Select(drop => new CharacterDrop.Drop { m_prefab = Scene.GetPrefab(drop) }));
            return mob;
        }

        public static string Kill(CharacterDrop mob) =>
            string.Join(", ", mob.GenerateDropList().Select(drop => drop.Key.name + " x" + drop.Value));

        public void Dispose()
        {
            // Only the latest session is ended, and only if it is still live, before the plug-in
            // unloads.
            ZNet.instance?.gameObject.SendMessage("OnDestroy");
            _loader.SendMessage("OnDestroy");
            Console.SetOut(_console);
        }
    }
}
