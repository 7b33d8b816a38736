/*
 * Boots the bundle through Bundle.Boot and checks which FentetorModule components exist
 * afterwards, using their plugin GUIDs. Each test either boots with a fresh folder or first writes
 * config files into a folder from Bundle.NewConfigFolder. The files in place before Boot then
 * decide which modules are created and which settings are copied or moved. Boot returns the folder
 * it used, and the tests read each module's .cfg from it by GUID.
 */
using System.IO;
using System.Linq;
using BepInEx;
using FentetorCore;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CoreTests
    {
        /// <summary>
        /// The eight module GUIDs a default boot must create. Both sides are sorted before
        /// comparing, so the order here does not matter.
        /// </summary>
        static readonly string[] Guids =
        {
            "fentetor.valheim.epiclootstoragematerials", "fentetor.valheim.epiclootfixes",
            "fentetor.valheim.enchantglowtoggle", "fentetor.valheim.shardexclusivity",
            "fentetor.valheim.setpiecesoncapes", "fentetor.valheim.setscanner",
            "fentetor.valheim.socketcombine", "fentetor.valheim.enchantinglayout",
        };

        /// <summary>
        /// Collects every live FentetorModule in any order and returns their GUIDs sorted. A module
        /// created twice would show up as an extra entry and fail the comparison.
        /// </summary>
        static string[] Loaded() => Object.FindObjectsByType<FentetorModule>(FindObjectsSortMode.None)
            .Select(m => m.Info.Guid).OrderBy(g => g).ToArray();

        [Fact]
        public void BundleCreatesEveryModuleWithItsOwnConfig()
        {
            var dir = Bundle.Boot();

            Assert.Equal(Guids.OrderBy(g => g), Loaded());
            foreach (var guid in Guids) Assert.True(File.Exists(Path.Combine(dir, guid + ".cfg")), guid);
            // A default boot writes the module switch file with every module on; Set Scanner is
            // checked as one sample.
            Assert.Contains("Set Scanner = true", File.ReadAllText(Path.Combine(dir, CyteZo.Plugin.Guid + ".cfg")));
        }

        [Fact]
        public void ModuleSwitchedOffIsNotCreated()
        {
            var dir = Bundle.NewConfigFolder();
            // Only the Modules section is written, so Set Scanner is the only switch set to false.
            // That module is not created and the other seven still load.
            File.WriteAllText(Path.Combine(dir, CyteZo.Plugin.Guid + ".cfg"), "[Modules]\nSet Scanner = false\n");

            Bundle.Boot(dir);

            Assert.Null(Bundle.Module<SetScanner.Plugin>());
            Assert.Equal(7, Loaded().Length);
        }

        /// <summary>
        /// A plugin in the test assembly whose two modules each list one GUID they need.
        /// ModuleWhoseNeededGuidIsMissingIsNotCreated hands this assembly to Boot so the plugin is
        /// picked up.
        /// </summary>
        [BepInPlugin("tests.needsbundle", "Needs Test", "1.0.0")]
        public class NeedsBundle : FentetorPlugin
        {
            protected override ModuleInfo[] Modules { get; } =
            {
                new ModuleInfo(typeof(SetPiecesOnCapes.Plugin), "Capes", "tests.capes", "Needs a missing mod.", new[] { "missing.mod" }),
                new ModuleInfo(typeof(EnchantGlowToggle.Plugin), "Glow", "tests.glow", "Needs Epic Loot.", new[] { "randyknapp.mods.epicloot" }),
            };
        }

        [Fact]
        public void ModuleWhoseNeededGuidIsMissingIsNotCreated()
        {
            Bundle.Boot(null, typeof(CoreTests).Assembly);

            Assert.Contains("tests.glow", Loaded());
            // The capes module needs a GUID that nothing provides, so it is skipped while the glow
            // module beside it loads.
            Assert.DoesNotContain("tests.capes", Loaded());
        }

        [Fact]
        public void OldConfigIsCopiedOnceAndRead()
        {
            var dir = Bundle.NewConfigFolder();
            var old = Path.Combine(dir, "welravan.valheim.shardexclusivity.cfg");
            var current = Path.Combine(dir, "fentetor.valheim.shardexclusivity.cfg");
            File.WriteAllText(old, "[General]\nIgnore effect exclusions for shards = false\n");

            Bundle.Boot(dir);
            Assert.Contains("Ignore effect exclusions for shards = false", File.ReadAllText(current));

            // The old-prefix file is changed after the first boot, but the current file keeps
            // false. This shows the copy happens once, and the current file is the one read from
            // then on.
            File.WriteAllText(old, "[General]\nIgnore effect exclusions for shards = true\n");
            Bundle.Boot(dir);
            Assert.Contains("Ignore effect exclusions for shards = false", File.ReadAllText(current));
        }

        [Fact]
        public void FirstTimeMovesACenteredLuckyMessageOnce()
        {
            var dir = Bundle.NewConfigFolder();
            var file = Path.Combine(dir, "fentetor.valheim.epiclootfixes.cfg");
            // A Center position present before the first boot is moved to TopLeft. When Center is
            // written back afterwards, the second boot leaves it alone, so the move is made only
            // once.
            File.WriteAllText(file, "[Lucky Loot]\nMessage position = Center\n");

            Bundle.Boot(dir);
            Assert.Contains("Message position = TopLeft", File.ReadAllText(file));

            File.WriteAllText(file, File.ReadAllText(file).Replace("Message position = TopLeft", "Message position = Center"));
            Bundle.Boot(dir);
            Assert.Contains("Message position = Center", File.ReadAllText(file));
        }
    }
}
