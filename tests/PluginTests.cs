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
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        }
    }
}
