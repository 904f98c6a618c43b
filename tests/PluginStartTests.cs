/*
 * Checks how LocaterFixPlugin behaves at startup when it should refuse to act: an unrecognised
 * Locater binary, no Locater at all, or a Locater that already carries the local fix. Each test
 * loads the plugin into a StandInScene, asserts on the captured console log, and then calls
 * AssertInert to confirm that nothing was patched or bound.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace IxvoTec.LocaterFix.Tests
{
    /// <summary>A Locater build that already carries the local fix.</summary>
    [BepInPlugin("com.Hyru.Locater", "Locater", "1.3.5")]
    public sealed class LocallyFixedLocater : BaseUnityPlugin
    {
        /// <summary>
        /// The empty private method is the only thing that sets this class apart from an ordinary
        /// plugin with Locater's GUID, and the test below expects the fix to report the local fix
        /// when it is present.
        /// </summary>
        private void PrepareStaticMarkerLocalFix()
        {
        }
    }

    public class PluginStartTests
    {
        /// <summary>
        /// Inert means no Harmony patch is registered under the fix's id and none of its three
        /// option entries was ever bound in its Config.
        /// </summary>
        private static void AssertInert(LocaterFixPlugin plugin)
        {
            Assert.False(Harmony.HasAnyPatches("ixvotec.locaterfix"));
            Assert.False(plugin.Config.TryGetEntry("Drone markers", "Show unrepaired drones", out ConfigEntry<bool> _));
            Assert.False(plugin.Config.TryGetEntry("Ritual gong markers", "Show ritual gongs", out ConfigEntry<bool> _));
            Assert.False(plugin.Config.TryGetEntry("Pages", "Show pages", out ConfigEntry<bool> _));
        }

        [Fact]
        public void StandInLocaterIsRefusedAsAnUnsupportedBinary()
        {
            using var scene = new StandInScene();
            LocaterFixPlugin plugin = scene.Load<LocaterFixPlugin>();

            Assert.Contains("[Error  :Locater Fix] Unsupported Locater binary (1.3.5, SHA256 ", scene.Log);
            Assert.Contains("Nothing was patched.", scene.Log);
            AssertInert(plugin);
            Assert.Empty(scene.Registry);

            // Destroying the manager object also destroys the plugin component on it, so Unity's
            // overloaded bool then reports the plugin as false.
            UnityEngine.Object.Destroy(scene.Manager);
            Assert.False(plugin);
        }

        [Fact]
        public void MissingLocaterStopsStartup()
        {
            using var scene = new StandInScene();
            // The scene registers Locater while it is being built, so its entry is removed here,
            // before the fix's Awake runs.
            Chainloader.PluginInfos.Remove("com.Hyru.Locater");
            LocaterFixPlugin plugin = scene.Load<LocaterFixPlugin>();

            Assert.Contains("[Error  :Locater Fix] Locater Fix did not initialize: System.InvalidOperationException: Original Locater must be installed and enabled.", scene.Log);
            AssertInert(plugin);
        }

        [Fact]
        public void LocallyFixedLocaterLeavesThePluginInert()
        {
            using var scene = new StandInScene();
            // Load writes PluginInfos by GUID, so this replaces the entry for the Locater the
            // scene loaded with this already-fixed build.
            scene.Load<LocallyFixedLocater>();
            LocaterFixPlugin plugin = scene.Load<LocaterFixPlugin>();

            Assert.Contains("[Warning:Locater Fix] Locater already contains the private local-fix1 binary repair. No runtime patch applied.", scene.Log);
            Assert.DoesNotContain("[Error", scene.Log);
            AssertInert(plugin);
        }
    }
}
