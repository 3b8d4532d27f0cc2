/*
 * Checks the plug-in from start to finish through Host, by the drops a kill yields and the lines
 * it logs. The tests cover patching on load and unpatching on unload, and when rules load or clear
 * across server and client sessions. They also cover rule parsing, each operation and the item
 * prefab reference file.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Xunit;

namespace RenneNor.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadAppliesPatchesAndUnloadRemovesThem()
        {
            using (var host = new Host())
            {
                host.Rules = "Boar|Add|Coins|2|2|100|false|false";
                host.StartSession(server: true);
                Assert.Equal("LeatherScraps x1, Coins x2", Host.Kill(host.Mob("Boar", "LeatherScraps")));
            }
            // Leaving the using block disposes Host, which unloads the plug-in, so no patches may
            // remain under its GUID.
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        }

        [Fact]
        public void ServerLoadsRulesWhenPrefabRegistryWakes()
        {
            using var host = new Host();
            host.Rules = "Boar|Replace|Coins|1|1|100|false|false";
            // The scene has not woken yet, so the server holds no rules and the first kill keeps
            // the native drop.
            host.StartSession(server: true, sceneAwake: false);
            var boar = host.Mob("Boar", "RawMeat");
            Assert.Equal("RawMeat x1", Host.Kill(boar));

            // The same boar now follows the Replace rule, which shows that rules are read at each
            // kill rather than when the mob is made.
            host.Scene.gameObject.SendMessage("Awake");
            Assert.Contains("Loaded 1 drop rule(s) from server config.", host.Log);
            Assert.Equal("Coins x1", Host.Kill(boar));
        }

        [Fact]
        public void LiveEditReloadsOnServerButNotOnClient()
        {
            using var host = new Host();
            var boar = host.Mob("Boar", "RawMeat");
            host.StartSession(server: true);
            host.Rules = "Boar|Remove|RawMeat|1|1|100|false|false";
            Assert.Equal("", Host.Kill(boar));

            host.StartSession(server: false);
            SynchronizationManager.RaiseConfigurationSynchronized();
            host.Rules = "Boar|Add|Amber|1|1|100|false|false";
            // The client keeps the synchronized Remove rule. Had the Add edit been reloaded, the
            // kill would give RawMeat x1, Amber x1.
            Assert.Equal("", Host.Kill(boar));
        }

        [Fact]
        public void SynchronizationLoadsRulesOnClientOnly()
        {
            using var host = new Host();
            var boar = host.Mob("Boar", "RawMeat");
            host.Rules = "Boar|Disabled";
            host.StartSession(server: true, sceneAwake: false);
            // Synchronization on a server loads nothing, and the sleeping scene has loaded nothing
            // either.
            SynchronizationManager.RaiseConfigurationSynchronized();
            Assert.Equal("RawMeat x1", Host.Kill(boar));

            host.StartSession(server: false);
            // A client does not load rules when the scene wakes.
            Assert.Equal("RawMeat x1", Host.Kill(boar));
            SynchronizationManager.RaiseConfigurationSynchronized();
            Assert.Contains("Loaded 1 drop rule(s) from server synchronization.", host.Log);
            Assert.Equal("", Host.Kill(boar));
        }

        [Fact]
        public void SessionStartAndEndClearRules()
        {
            using var host = new Host();
            var boar = host.Mob("Boar", "RawMeat");
            host.Rules = "Boar|Disabled";
            host.StartSession(server: true);
            ZNet.instance.gameObject.SendMessage("OnDestroy");
            Assert.Equal("RawMeat x1", Host.Kill(boar));

            host.StartSession(server: false);
            SynchronizationManager.RaiseConfigurationSynchronized();
            // Starting a server session clears the client's synchronized rules even though the
            // scene stays asleep.
            host.StartSession(server: true, sceneAwake: false);
            Assert.Equal("RawMeat x1", Host.Kill(boar));
        }

        [Fact]
        public void KillEditsACopyOfTheMobsTable()
        {
            using var host = new Host();
            // Coins 3..3 is appended, RawMeat is edited in place to 2..2 and LeatherScraps is
            // removed, so the table becomes RawMeat x2, Coins x3.
            host.Rules = "Boar|Add|Coins|3|3|100|false|false\nBoar|Edit|RawMeat|2|2|100|false|false\nBoar|Remove|LeatherScraps|1|1|100|false|false";
            host.StartSession(server: true);
            var boar = host.Mob("Boar", "LeatherScraps", "RawMeat");
            var table = boar.m_drops;
            var entries = table.ToList();

            Assert.Equal("RawMeat x2, Coins x3", Host.Kill(boar));
            Assert.Contains("Generating drops for 'Boar' with 3 configured rule(s): RawMeat, Coins", host.Log);
            // The mob's own list, its entries and their values are unchanged, so the edits were
            // made on a copy.
            Assert.Same(table, boar.m_drops);
            Assert.Equal(entries, boar.m_drops);
            Assert.All(boar.m_drops, drop => Assert.Equal((1, 1, 1f), (drop.m_amountMin, drop.m_amountMax, drop.m_chance)));
        }

        [Fact]
        public void ReferenceFileListsItemPrefabs()
        {
            using var host = new Host();
            host.Scene.m_prefabs.Add(new UnityEngine.GameObject("Boar"));
            // The expected lines show that color tags are stripped from display names, Boar (which
            // has no ItemDrop) is left out, COINS is not listed beside Coins, and lines are sorted
            // by prefab name.
            host.Scene.m_prefabs[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "<color=yellow>Coins</color>";
            var duplicate = new UnityEngine.GameObject("COINS");
            duplicate.AddComponent<ItemDrop>();
            host.Scene.m_prefabs.Add(duplicate);
            host.StartSession(server: true);

            var lines = File.ReadAllLines(Path.Combine(Paths.ConfigPath, "catos.mobdropseditor.item-prefabs.txt"));
            Assert.Equal(new[] { "Amber | $item_amber", "Coins | Coins", "LeatherScraps | $item_leatherscraps", "RawMeat | $item_rawmeat" },
                lines.Where(line => !line.StartsWith("#")));
        }

        [Fact]
        public void ReferenceFileFailureOnlyWarns()
        {
            // The parent folder of this path does not exist, so writing the reference file fails.
            // The plug-in only warns and still applies the rules.
            using var host = new Host(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "missing"));
            host.Rules = "Boar|Disabled";
            host.StartSession(server: true);
            Assert.Contains("[Warning:Cytelio's Mob Drops Editor] Could not generate the item prefab reference", host.Log);
            Assert.Equal("", Host.Kill(host.Mob("Boar", "RawMeat")));
        }

        [Fact]
        public void ParsingSkipsCommentsBlanksAndBadLines()
        {
            // Each of these lines breaks one rule: seven fields, an unknown operation, a
            // non-number, a minimum of 0, a minimum above the maximum, a chance above 100, or a
            // comma as the decimal mark.
            var bad = new[]
            {
                "Boar|Add|Amber|1|1|100|false", "Boar|Grow|Amber|1|1|100|false|false", "Boar|Add|Amber|one|1|100|false|false",
                "Boar|Add|Amber|0|1|100|false|false", "Boar|Add|Amber|2|1|100|false|false", "Boar|Add|Amber|1|1|101|false|false",
                "Boar|Add|Amber|1|1|12,5|false|false"
            };
            using var host = new Host();
            // Lines starting with # or //, and blank lines, are skipped without a warning, and
            // CRLF endings are accepted. Only the Coins and Neck lines are valid.
            host.Rules = "# Boar|Disabled\r\n// Boar|Disabled\r\n\r\nBoar|Add|Coins|1|1|12.5|false|false\r\nNeck|Disabled\r\n" + string.Join("\r\n", bad);
            host.StartSession(server: true);

            Assert.Contains("Loaded 2 drop rule(s) from server config.", host.Log);
            Assert.All(bad, line => Assert.StartsWith("[Warning:", host.Log.Split('\n').Single(logged => logged.TrimEnd().EndsWith(line))));
            Assert.Equal("", Host.Kill(host.Mob("Neck", "RawMeat")));
            Host.Kill(host.Mob("Boar", "RawMeat"));
            // Coins is listed whatever its 12.5% roll gives, because the log names the table's
            // entries, not the items that dropped.
            Assert.Contains("Generating drops for 'Boar' with 1 configured rule(s): RawMeat, Coins", host.Log);
        }

        [Fact]
        public void OperationsEditTheTableInConfigOrder()
        {
            using var host = new Host();
            host.Rules = string.Join("\n",
                "BOAR|Add|RawMeat|3|3|100|false|false", "Boar|Add|Missing|1|1|100|false|false",
                "Deer|Replace|Coins|2|2|100|false|false", "Neck|Replace|Missing|1|1|100|false|false",
                "Troll|Edit|Coins|5|5|100|false|false", "Greyling|Disabled", "Greyling|Add|Amber|1|1|100|false|false");
            host.StartSession(server: true);

            // Adding a prefab the table already holds removes the old entry and appends the new
            // one, so RawMeat moves behind LeatherScraps with amount 3.
            Assert.Equal("LeatherScraps x1, RawMeat x3", Host.Kill(host.Mob("Boar", "RawMeat", "LeatherScraps")));
            Assert.Contains("Drop prefab 'Missing' was not found; skipping rule for 'Boar(Clone)'.", host.Log);
            Assert.Equal("Coins x2", Host.Kill(host.Mob("Deer", "RawMeat", "Coins")));
            // Replace empties the table even when its new prefab is missing.
            Assert.Equal("", Host.Kill(host.Mob("Neck", "RawMeat")));
            Assert.Equal("RawMeat x1", Host.Kill(host.Mob("Troll", "RawMeat")));
            // Edit on a prefab the table lacks leaves the table as it was.
            Assert.Contains("Cannot edit drop 'Coins' on 'Troll(Clone)'", host.Log);
            // Rules run in config order: Disabled empties the table, then Amber is added.
            Assert.Equal("Amber x1", Host.Kill(host.Mob("Greyling", "RawMeat", "Coins")));
            Assert.Equal("RawMeat x1, Coins x1", Host.Kill(host.Mob("Wolf", "RawMeat", "Coins")));
        }
    }
}
