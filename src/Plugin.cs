/*
 * Rewrites creature drop tables at the moment drops are generated, using rules parsed from one
 * admin-only, multiline config string. The rules are parsed into a shared static list only on the
 * authority side: the server loads them when the network scene wakes or its config changes, and a
 * client loads them after Jotunn synchronizes the server's values. Before the game builds a drop
 * list, a Harmony prefix swaps the component's drop list for a copy and applies matching rules to
 * that copy; afterwards a postfix or finalizer puts the original list back. Scene startup also
 * writes a text file of item prefab IDs, and the rule list is emptied when the network object
 * wakes or is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenneNor
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "catos.mobdropseditor";
        public const string Name = "Cytelio's Mob Drops Editor";
        public const string Version = "0.1.2";

        /// <summary>
        /// PatchAll in Awake and UnpatchSelf in OnDestroy both use this instance, so unpatching
        /// removes only the patches registered under this ID.
        /// </summary>
        private static readonly Harmony Harmony = new Harmony(Guid);
        /// <summary>
        /// Set in Awake; the static helpers dereference it with ! for logging, so they assume Awake
        /// has already run.
        /// </summary>
        private static Plugin? _instance;
        /// <summary>
        /// Null until Awake binds it; LoadAuthorityRules and ApplyRulesToLiveDropComponent return
        /// early while it is null.
        /// </summary>
        private static ConfigEntry<string>? _overrides;
        /// <summary>
        /// The rules in force, replaced as a whole list rather than edited. While it is empty, the
        /// GenerateDropList prefix leaves every drop table untouched.
        /// </summary>
        private static IReadOnlyList<DropRule> _effectiveRules = Array.Empty<DropRule>();

        /// <summary>
        /// Immutable parsed form of one config line; for Disabled, DropPrefab is empty and the
        /// amount and chance values are placeholders that ApplyRule never reads.
        /// </summary>
        private sealed class DropRule
        {
            public DropRule(string mobPrefab, DropOperation operation, string dropPrefab, int amountMin, int amountMax, float chancePercent, bool scaleByLevel, bool onePerPlayer)
            {
                MobPrefab = mobPrefab;
                Operation = operation;
                DropPrefab = dropPrefab;
                AmountMin = amountMin;
                AmountMax = amountMax;
                ChancePercent = chancePercent;
                ScaleByLevel = scaleByLevel;
                OnePerPlayer = onePerPlayer;
            }

            public string MobPrefab { get; }
            public DropOperation Operation { get; }
            public string DropPrefab { get; }
            public int AmountMin { get; }
            public int AmountMax { get; }
            public float ChancePercent { get; }
            public bool ScaleByLevel { get; }
            public bool OnePerPlayer { get; }
        }

        private enum DropOperation
        {
            Add,
            Edit,
            Remove,
            Replace,
            Disabled
        }

        private void Awake()
        {
            _instance = this;
            // Jotunn synchronizes IsAdminOnly entries from the server to clients; ReadOnly keeps
            // the value from being edited in the configuration manager.
            _overrides = Config.Bind("Drops", "Overrides", string.Empty,
                new ConfigDescription("One rule per line: MobPrefab|Operation|DropPrefab|Min|Max|ChancePercent|ScaleByLevel|OnePerPlayer. " +
                "To disable all drops from a mob, use MobPrefab|Disabled. Blank means vanilla behavior.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true, ReadOnly = true }));
            // Only the server reparses on a live edit; a client reloads only through the
            // synchronization event, so its own edits never change the rules in force.
            _overrides.SettingChanged += (_, _) =>
            {
                if (ZNet.instance != null && ZNet.instance.IsServer()) LoadAuthorityRules("server config changed");
            };

            // Finds the nested [HarmonyPatch] classes below and applies them.
            Harmony.PatchAll();
            SynchronizationManager.OnConfigurationSynchronized += OnConfigurationSynchronized;
            Logger.LogInfo(Name + " " + Version + " loaded. Client config edits do not activate drop rules in multiplayer.");
        }

        private void OnDestroy()
        {
            SynchronizationManager.OnConfigurationSynchronized -= OnConfigurationSynchronized;
            Harmony.UnpatchSelf();
        }

        /// <summary>
        /// The server skips this because it reads its own config; nothing loads while no network
        /// instance exists.
        /// </summary>
        private static void OnConfigurationSynchronized(object? sender, Jotunn.Utils.ConfigurationSynchronizationEventArgs args)
        {
            if (ZNet.instance != null && !ZNet.instance.IsServer()) LoadAuthorityRules("server synchronization");
        }

        /// <summary>
        /// ToList forces the lazy parser, so each bad line is warned about once here rather than on
        /// every use; source only labels the log message.
        /// </summary>
        private static void LoadAuthorityRules(string source)
        {
            if (_overrides == null) return;
            _effectiveRules = ParseRules(_overrides.Value).ToList();
            _instance!.Logger.LogInfo($"Loaded {_effectiveRules.Count} drop rule(s) from {source}.");
        }

        /// <summary>
        /// existing is the first drop whose prefab name matches DropPrefab ignoring case. It is
        /// looked up before the switch, so Edit and Add both use it; for Disabled it is null
        /// because DropPrefab is empty.
        /// </summary>
        private static void ApplyRule(GameObject mob, CharacterDrop characterDrop, DropRule rule)
        {
            var existing = characterDrop.m_drops.FirstOrDefault(drop => drop.m_prefab != null && drop.m_prefab.name.Equals(rule.DropPrefab, StringComparison.OrdinalIgnoreCase));

            switch (rule.Operation)
            {
                // Clears the whole table; rules for the same mob still run afterwards in config
                // order, so a Disabled line followed by an Add line leaves only the added drop.
                case DropOperation.Disabled:
                    characterDrop.m_drops.Clear();
                    break;
                case DropOperation.Remove:
                    characterDrop.m_drops.RemoveAll(drop => drop.m_prefab != null && drop.m_prefab.name.Equals(rule.DropPrefab, StringComparison.OrdinalIgnoreCase));
                    break;
                // existing was found before the clear, so removing it under Add does nothing. If
                // the Add prefab is then not found, the mob is left with no drops at all.
                case DropOperation.Replace:
                    characterDrop.m_drops.Clear();
                    goto case DropOperation.Add;
                // Changes only the first matching entry, in place; since the prefix already
                // swapped in a copied list, the component's own Drop objects stay unchanged.
                case DropOperation.Edit:
                    if (existing == null)
                    {
                        _instance!.Logger.LogWarning($"Cannot edit drop '{rule.DropPrefab}' on '{mob.name}': it is not in the vanilla/current drop table.");
                        break;
                    }
                    SetDrop(existing, rule);
                    break;
                // An existing match is removed before the new entry is appended, so Add on a drop
                // already present replaces it and moves it to the end of the list.
                case DropOperation.Add:
                    var prefab = ZNetScene.instance.GetPrefab(rule.DropPrefab);
                    if (prefab == null)
                    {
                        _instance!.Logger.LogWarning($"Drop prefab '{rule.DropPrefab}' was not found; skipping rule for '{mob.name}'.");
                        break;
                    }
                    if (existing != null) characterDrop.m_drops.Remove(existing);
                    var drop = new CharacterDrop.Drop { m_prefab = prefab };
                    SetDrop(drop, rule);
                    characterDrop.m_drops.Add(drop);
                    break;
            }
        }

        /// <summary>
        /// Runs from the prefix after the drop list was copied. The mob is matched by object name
        /// minus the "(Clone)" suffix Unity adds to instances, e.g. "Boar(Clone)" becomes "Boar".
        /// </summary>
        private static void ApplyRulesToLiveDropComponent(CharacterDrop characterDrop)
        {
            if (_overrides == null) return;
            var mobName = characterDrop.gameObject.name.Replace("(Clone)", string.Empty).Trim();
            var rules = _effectiveRules.Where(rule => rule.MobPrefab.Equals(mobName, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var rule in rules)
            {
                ApplyRule(characterDrop.gameObject, characterDrop, rule);
            }

            // Logs the table as it stands after every rule has run; entries whose prefab is null
            // or destroyed are shown as <missing>.
            if (rules.Count > 0)
            {
                _instance!.Logger.LogInfo($"Generating drops for '{mobName}' with {rules.Count} configured rule(s): " +
                    string.Join(", ", characterDrop.m_drops.Select(drop => drop.m_prefab ? drop.m_prefab.name : "<missing>")));
            }
        }

        /// <summary>
        /// The percentage becomes a fraction, e.g. 25 becomes 0.25. m_dontScale is not set, so
        /// edited entries keep their value and added ones keep the default.
        /// </summary>
        private static void SetDrop(CharacterDrop.Drop drop, DropRule rule)
        {
            drop.m_amountMin = rule.AmountMin;
            drop.m_amountMax = rule.AmountMax;
            drop.m_chance = rule.ChancePercent / 100F;
            drop.m_levelMultiplier = rule.ScaleByLevel;
            drop.m_onePerPlayer = rule.OnePerPlayer;
        }

        /// <summary>
        /// A lazy iterator: nothing is parsed or logged until it is enumerated. Splitting on both
        /// CR and LF with empty entries removed handles CRLF and LF text; bad lines are warned
        /// about and skipped without stopping the rest.
        /// </summary>
        private static IEnumerable<DropRule> ParseRules(string value)
        {
            foreach (var line in value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = line.Trim();
                // Length 0 catches lines made only of whitespace; lines starting with # or // are
                // treated as comments.
                if (trimmed.Length == 0 || trimmed.StartsWith("#") || trimmed.StartsWith("//")) continue;
                var fields = trimmed.Split('|').Select(field => field.Trim()).ToArray();
                // The two-field form is the only short form accepted; any count other than eight
                // is rejected below.
                if (fields.Length == 2 && fields[1].Equals("Disabled", StringComparison.OrdinalIgnoreCase))
                {
                    // Placeholder amount and chance values; ApplyRule ignores them for Disabled.
                    yield return new DropRule(fields[0], DropOperation.Disabled, string.Empty, 1, 1, 0F, false, false);
                    continue;
                }

                // Every field must parse or the whole line is dropped. For example
                // "Boar|Add|Coins|1|3|50|false|true" adds 1 to 3 coins at a 50% chance, once per
                // player.
                if (fields.Length != 8 ||
                    !Enum.TryParse<DropOperation>(fields[1], true, out var operation) ||
                    !int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var amountMin) ||
                    !int.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var amountMax) ||
                    !float.TryParse(fields[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var chance) ||
                    !bool.TryParse(fields[6], out var scaleByLevel) ||
                    !bool.TryParse(fields[7], out var onePerPlayer))
                {
                    _instance!.Logger.LogWarning("Invalid drop rule (expected 8 pipe-separated fields): " + line);
                    continue;
                }
                // Amounts and chance are range-checked for every operation, including Remove,
                // which never uses them; "2|1" as Min|Max fails because max is below min, and a
                // chance of 100.5 fails as well.
                if (amountMin < 1 || amountMax < amountMin || chance < 0F || chance > 100F)
                {
                    _instance!.Logger.LogWarning("Invalid amount/chance in drop rule: " + line);
                    continue;
                }

                yield return new DropRule(fields[0], operation, fields[2], amountMin, amountMax, chance, scaleByLevel, onePerPlayer);
            }
        }

        /// <summary>
        /// Collects prefabs with an ItemDrop, keeps the first of any names that differ only by
        /// case, sorts them, and overwrites the file in the BepInEx config folder each time the
        /// scene wakes. Errors become warnings so scene startup goes on.
        /// </summary>
        private static void GenerateItemReferenceFile()
        {
            if (ZNetScene.instance == null) return;
            try
            {
                var items = ZNetScene.instance.m_prefabs
                    .Where(prefab => prefab != null && prefab.GetComponent<ItemDrop>() != null)
                    .Select(prefab => new
                    {
                        Prefab = prefab.name,
                        DisplayName = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? string.Empty
                    })
                    .GroupBy(item => item.Prefab, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(item => item.Prefab, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var lines = new List<string>
                {
                    "# " + Name + " - generated item prefab reference",
                    "# Use the Prefab ID in drop rules, not the localized display name.",
                    "# Generated from the live Valheim ZNetScene registry, including loaded modded items.",
                    "# Jotunn reference: https://valheim-modding.github.io/Jotunn/data/objects/item-list.html",
                    "#",
                    "# Prefab ID | Display name"
                };
                // Rich-text tags are stripped from display names so the file holds plain text.
                lines.AddRange(items.Select(item => item.Prefab + " | " + StripRichText(item.DisplayName)));

                var path = Path.Combine(Paths.ConfigPath, "catos.mobdropseditor.item-prefabs.txt");
                File.WriteAllLines(path, lines);
                _instance!.Logger.LogInfo($"Generated item prefab reference with {items.Count} entries: {path}");
            }
            catch (Exception error)
            {
                _instance!.Logger.LogWarning("Could not generate the item prefab reference: " + error.Message);
            }
        }

        /// <summary>
        /// Removes each &lt;...&gt; span from left to right, e.g. "&lt;b&gt;Axe&lt;/b&gt;" becomes
        /// "Axe"; once a '&lt;' has no later '&gt;', the rest is returned unchanged.
        /// </summary>
        private static string StripRichText(string value)
        {
            var result = value;
            while (true)
            {
                var start = result.IndexOf('<');
                if (start < 0) return result;
                var end = result.IndexOf('>', start);
                if (end < 0) return result;
                result = result.Remove(start, (end - start) + 1);
            }
        }

        /// <summary>
        /// Runs after the scene has registered its prefabs, which both the reference file and the
        /// Add lookups through ZNetScene depend on.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class ZNetSceneAwakePatch
        {
            private static void Postfix()
            {
                GenerateItemReferenceFile();
                if (ZNet.instance != null && ZNet.instance.IsServer()) LoadAuthorityRules("server config");
            }
        }

        /// <summary>
        /// Clearing at network startup and at teardown keeps rules from one session or server out
        /// of the next.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        private static class ZNetAwakePatch
        {
            private static void Prefix() => _effectiveRules = Array.Empty<DropRule>();
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
        private static class ZNetOnDestroyPatch
        {
            private static void Postfix() => _effectiveRules = Array.Empty<DropRule>();
        }

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static class CharacterDropGenerateDropListPatch
        {
            /// <summary>
            /// A null __state tells the postfix and finalizer that no swap took place. Each Drop is
            /// copied field by field so rule edits never reach the component's original Drop
            /// objects.
            /// </summary>
            private static void Prefix(CharacterDrop __instance, out List<CharacterDrop.Drop> __state)
            {
                __state = null!;
                if (_effectiveRules.Count == 0) return;
                var mobName = __instance.gameObject.name.Replace("(Clone)", string.Empty).Trim();
                // Mobs with no matching rule keep their own list and a null __state.
                if (!_effectiveRules.Any(rule => rule.MobPrefab.Equals(mobName, StringComparison.OrdinalIgnoreCase))) return;

                __state = __instance.m_drops;
                __instance.m_drops = __state.Select(drop => new CharacterDrop.Drop
                {
                    m_prefab = drop.m_prefab,
                    m_amountMin = drop.m_amountMin,
                    m_amountMax = drop.m_amountMax,
                    m_chance = drop.m_chance,
                    m_onePerPlayer = drop.m_onePerPlayer,
                    m_levelMultiplier = drop.m_levelMultiplier,
                    m_dontScale = drop.m_dontScale
                }).ToList();
                ApplyRulesToLiveDropComponent(__instance);
            }

            /// <summary>
            /// Puts the original list back after the game has built its drops from the edited copy.
            /// </summary>
            private static void Postfix(CharacterDrop __instance, List<CharacterDrop.Drop> __state)
            {
                if (__state != null) __instance.m_drops = __state;
            }

            /// <summary>
            /// Runs even when GenerateDropList throws, so the original list is still restored;
            /// returning __exception lets Harmony rethrow it. On success both this and the postfix
            /// restore, which has no extra effect.
            /// </summary>
            private static Exception? Finalizer(CharacterDrop __instance, List<CharacterDrop.Drop> __state, Exception __exception)
            {
                if (__state != null) __instance.m_drops = __state;
                return __exception;
            }
        }
    }
}
