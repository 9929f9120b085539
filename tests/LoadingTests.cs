/*
 * Checks loading and unloading the plug-in: the load message and the Harmony patches on tree
 * damage, plant growth and player controls. It also checks the config file's defaults and notes,
 * and that a value already in the config file is used.
 */
using System.IO;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace TreeRibbons.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void LoadingBindsTheSettingsPatchesAndLogsAndUnloadingUnpatches()
        {
            // Looked up once so the same method can be checked after the world is unloaded.
            var damage = AccessTools.Method(typeof(TreeBase), "Damage");
            string cfg;
            using (var game = new Game())
            {
                cfg = File.ReadAllText(Game.ConfigPath);
                Assert.Contains("TreeRibbons 1.0.6 loaded. Ribboned trees cannot be harmed.", game.LogFile);
                Assert.Contains(TreeRibbonsPlugin.Guid, Harmony.GetPatchInfo(damage).Owners);
                Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(Plant), "Grow")));
                Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "SetControls")));
            }
            Patches after = Harmony.GetPatchInfo(damage);
            // After unloading, the damage method may have no patches at all, or only those of
            // others.
            Assert.True(after == null || !after.Owners.Contains(TreeRibbonsPlugin.Guid));
            // Four settings are noted as the host's and four as each player's own.
            Assert.Equal(4, Regex.Matches(cfg, "Set by the host.\n").Count);
            Assert.Equal(4, Regex.Matches(cfg, "Each player's own setting.\n").Count);
            Assert.Contains("# Default value: LeatherScraps:1,Raspberry:2\nTree ribbon recipe = LeatherScraps:1,Raspberry:2", cfg);
            Assert.Contains("# Acceptable values: WardAccess, WhoTiedIt\nWho can take ribbons off = WardAccess", cfg);
        }

        [Fact]
        public void AValueInTheConfigFileWinsOverTheDefault()
        {
            // The file is written before the plug-in loads, so its value replaces the default and
            // is kept when the file is saved.
            using (var game = new Game(config: "[1 - Ribbons]\nRibboned trees cannot be harmed = false\n"))
            {
                Assert.False(TreeRibbonsPlugin.Protect.Value);
                Assert.Contains("Ribboned trees are only marked.", game.LogFile);
                Assert.Contains("Ribboned trees cannot be harmed = false", File.ReadAllText(Game.ConfigPath));
            }
        }
    }
}
