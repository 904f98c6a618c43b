/*
 * Checks DroneMarkerSupport and DroneTargetClassifier against a StandInScene that each test builds
 * and disposes through using. The tests add broken drones (a PurchaseInteraction with
 * DronePurchaseRepair), call Rescan one or more times, and read scene.Registry, which maps each
 * target object to its marker, along with the marker's ChargeIndicatorController. Every test
 * creates the support, calls Rescan and calls Dispose last. The support must add and remove only
 * its own markers, and must leave the Locater's entries and entries from other owners in place.
 * FailingLocater is a Locater whose marker factory always throws, so the failure path can be
 * checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace IxvoTec.LocaterFix.Tests
{
    /// <summary>A Locater whose chest-marker factory fails.</summary>
    [BepInPlugin("com.Hyru.Locater", "Locater", "1.3.5")]
    public sealed class FailingLocater : BaseUnityPlugin
    {
        public Dictionary<GameObject, GameObject> shrineIndicators = new Dictionary<GameObject, GameObject>();
        public bool markersHidden;
        public ConfigEntry<float> markerYOffset;

        private void Awake() => markerYOffset = Config.Bind("General", "Marker Y offset", 2f, "");

        /// <summary>
        /// Throws for every target, so every creation attempt the support makes through this
        /// Locater ends in its failure path.
        /// </summary>
        public void CreateChestIndicator(Vector3 position, GameObject target, string kind) => throw new InvalidOperationException("no marker prefab");
    }

    public class DroneMarkerTests
    {
        /// <summary>
        /// Tint that every colour slot of a drone marker and its icon sprite must carry.
        /// </summary>
        private static readonly Color DroneColor = new Color(0.25f, 0.9f, 1f, 1f);

        /// <summary>
        /// A broken drone is a PurchaseInteraction plus DronePurchaseRepair, placed at the given x
        /// (10 by default) so marker positions can be checked.
        /// </summary>
        private static PurchaseInteraction Drone(StandInScene scene, string name = "Drone1Broken", float x = 10f)
        {
            var drone = scene.Add<PurchaseInteraction>(name, x);
            drone.gameObject.AddComponent<DronePurchaseRepair>();
            return drone;
        }

        [Fact]
        public void UnrepairedDroneIsMarkedThroughLocaterAndUnmarkedOnceBought()
        {
            using var scene = new StandInScene();
            PurchaseInteraction drone = Drone(scene);
            // This drone is unavailable, which means it is already bought, so it must stay
            // unmarked.
            Drone(scene, "Drone2Broken").available = false;
            // This turret has neither DronePurchaseRepair nor a summoned master, so it is refused.
            scene.Add<PurchaseInteraction>("Turret1Broken");
            var support = new DroneMarkerSupport(scene.Locater, scene.Config, scene.Logger);

            support.Rescan();

            GameObject marker = Assert.Single(scene.Registry).Value;
            Assert.Same(marker, scene.Registry[drone.gameObject]);
            Assert.Equal("LocaterFix_UnrepairedDroneMarker", marker.name);
            Assert.Equal(new Vector3(10f, 11f, 0f), marker.transform.position);
            var controller = scene.Marker(drone.gameObject);
            // The controller is asserted disabled, and its four state colours and the icon tint
            // all equal DroneColor, so the marker shows one colour whatever state it is in.
            Assert.False(controller.enabled);
            Assert.All(new[] { controller.spriteBaseColor, controller.spriteFlashColor, controller.spriteChargedColor, controller.spriteChargingColor, controller.iconSprites[0].color }, c => Assert.Equal(DroneColor, c));
            Sprite icon = controller.iconSprites[0].sprite;
            Assert.True(icon);
            Assert.True(marker.activeInHierarchy);

            // Buying the drone makes the next Rescan drop the registry entry and destroy the
            // marker. The icon sprite outlives the marker and is destroyed only by Dispose.
            drone.available = false;
            support.Rescan();

            Assert.Empty(scene.Registry);
            Assert.False(marker);
            support.Dispose();
            Assert.False(icon);
        }

        [Fact]
        public void ClassifierAcceptsRepairsSummonedDronesAndBrokenDroneNames()
        {
            // The arguments are the target's name, its summoned master's name and whether it has
            // DronePurchaseRepair. The repair component alone is enough, and a drone master makes
            // a turret count. The lowercase "brokendrone" is accepted, so case does not matter. A
            // turret master or a plain "DroneTurret" name does not count, and null names give
            // false.
            Assert.True(DroneTargetClassifier.IsDroneRepair("Anything", null, true));
            Assert.True(DroneTargetClassifier.IsDroneRepair("Turret1Broken", "Drone1Master", false));
            Assert.True(DroneTargetClassifier.IsDroneRepair("brokendrone", null, false));
            Assert.True(DroneTargetClassifier.IsDroneRepair("DroneRepairStation", "TurretMaster", false));
            Assert.False(DroneTargetClassifier.IsDroneRepair("DroneTurret", null, false));
            Assert.False(DroneTargetClassifier.IsDroneRepair("Turret1Broken", "Turret1Master", false));
            Assert.False(DroneTargetClassifier.IsDroneRepair(null, null, false));
        }

        [Fact]
        public void SummonedDroneMasterIsMarkedWithoutRepairComponent()
        {
            using var scene = new StandInScene();
            var turret = scene.Add<PurchaseInteraction>("Turret1Broken");
            // There is no DronePurchaseRepair here, so the drone master alone must get the turret
            // marked.
            turret.gameObject.AddComponent<SummonMasterBehavior>().masterPrefab = scene.Make("Drone1Master");
            var support = new DroneMarkerSupport(scene.Locater, scene.Config, scene.Logger);

            support.Rescan();

            Assert.True(scene.Registry.ContainsKey(turret.gameObject));
        }

        [Fact]
        public void MarkerFollowsLocatersHiddenFlag()
        {
            using var scene = new StandInScene();
            PurchaseInteraction drone = Drone(scene);
            var support = new DroneMarkerSupport(scene.Locater, scene.Config, scene.Logger);

            // The same marker object is kept between rescans and is only switched inactive and
            // active as markersHidden changes.
            scene.Locater.markersHidden = true;
            support.Rescan();
            GameObject marker = scene.Registry[drone.gameObject];
            Assert.False(marker.activeInHierarchy);

            scene.Locater.markersHidden = false;
            support.Rescan();
            Assert.True(marker.activeInHierarchy);
        }

        [Fact]
        public void MarkersGoWhenTheSettingIsOffOrTheStageEnds()
        {
            using var scene = new StandInScene();
            PurchaseInteraction drone = Drone(scene);
            var support = new DroneMarkerSupport(scene.Locater, scene.Config, scene.Logger);
            support.Rescan();

            // Bind returns the entry already bound under this section and key, so setting its
            // Value changes the entry the support reads.
            scene.Config.Bind("Drone markers", "Show unrepaired drones", true, "").Value = false;
            support.Rescan();
            Assert.Empty(scene.Registry);

            scene.Config.Bind("Drone markers", "Show unrepaired drones", true, "").Value = true;
            support.Rescan();
            Assert.Single(scene.Registry);

            // Destroying the stage object clears Stage.instance through InstanceBehaviour's
            // OnDestroy, and the next Rescan then removes every marker.
            Object.Destroy(Stage.instance.gameObject);
            support.Rescan();
            Assert.Empty(scene.Registry);
        }

        [Fact]
        public void LocatersOwnMarkerIsLeftAlone()
        {
            using var scene = new StandInScene();
            PurchaseInteraction drone = Drone(scene);
            // The Locater's own marker takes the drone's registry slot first, and the support must
            // neither replace it on Rescan nor destroy it on Dispose.
            scene.Locater.CreateChestIndicator(Vector3.up, drone.gameObject, "Chest");
            GameObject own = scene.Registry[drone.gameObject];
            var support = new DroneMarkerSupport(scene.Locater, scene.Config, scene.Logger);

            support.Rescan();
            support.Dispose();

            Assert.Same(own, scene.Registry[drone.gameObject]);
            Assert.True(own);
            Assert.Equal("Locater_ChestIndicator", own.name);
        }

        [Fact]
        public void FailedCreationIsLoggedOnceAndNotRetriedUntilTheTargetIsDestroyed()
        {
            using var scene = new StandInScene();
            var locater = scene.Load<FailingLocater>();
            PurchaseInteraction drone = Drone(scene);
            var support = new DroneMarkerSupport(locater, scene.Config, scene.Logger);

            // Two rescans of the same failing target must log once. Destroying the drone and
            // adding a new one with the same name allows one more attempt, so the message appears
            // exactly twice. The missing "scan failed" shows the exception never escapes the scan.
            support.Rescan();
            support.Rescan();
            Object.Destroy(drone.gameObject);
            support.Rescan();
            Drone(scene);
            support.Rescan();

            // Splitting on the message gives one more piece than there are matches, hence the
            // minus one: two matches give three pieces.
            Assert.Equal(2, scene.Log.Split("Drone marker creation failed for Drone1Broken").Length - 1);
            Assert.DoesNotContain("scan failed", scene.Log);
        }

        [Fact]
        public void DisposeRemovesOnlyRegistryEntriesThatStillPointAtItsMarkers()
        {
            using var scene = new StandInScene();
            PurchaseInteraction first = Drone(scene, "Drone1Broken");
            PurchaseInteraction second = Drone(scene, "Drone2Broken", 20f);
            var support = new DroneMarkerSupport(scene.Locater, scene.Config, scene.Logger);
            support.Rescan();
            GameObject firstMarker = scene.Registry[first.gameObject];
            GameObject replaced = scene.Registry[second.gameObject];
            var other = scene.Make("OtherModMarker");
            // Another owner now holds the second drone's slot. Dispose must still destroy both of
            // the support's markers, including the one no longer in the registry, and must keep
            // this entry. The Rescan after Dispose must add nothing.
            scene.Registry[second.gameObject] = other;

            support.Dispose();
            support.Rescan();

            Assert.False(firstMarker);
            Assert.False(replaced);
            Assert.Same(other, Assert.Single(scene.Registry).Value);
        }
    }
}
