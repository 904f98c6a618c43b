/*
 * Exercises SceneMarkerSupport, which keeps teleporter, trial gong and newt altar markers in
 * Locater's own indicator registry. It also tests the pure rules in AltarTargetRules and the
 * private PrepareStaticMarker prefix. Each scene test adds interactables to a StandInScene, builds
 * a SceneMarkerSupport from the scene's Locater, config and logger, and then calls Rescan. It then
 * inspects Registry, which maps each target object to its marker. Rescan both creates markers and
 * removes those whose targets are no longer eligible, so the tests change a target's state between
 * rescans.
 */
using System.Reflection;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Interactables.TrialGong;
using RoR2;
using RoR2.UI;
using TeleShowRedux;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace IxvoTec.LocaterFix.Tests
{
    public class SceneMarkerTests
    {
        /// <summary>
        /// Gong markers are expected to use this orange both as the charging colour and as the icon
        /// tint; the static-marker test reuses it only as a recognisable base colour.
        /// </summary>
        private static readonly Color GongColor = new Color(1f, 0.65f, 0.2f, 1f);

        private static TrialGongInteraction Gong(StandInScene scene, float x = 20f)
        {
            // The default x of 20 keeps the gong apart from the teleporter at 10 and the altar at
            // 30, so each marker's position can be told apart.
            var gong = scene.Add<TrialGongInteraction>("TrialGong", x);
            // Only this wait state makes a gong eligible for a marker; any other EntityState does
            // not.
            gong.trialGongState = new GongWaitForInteraction();
            return gong;
        }

        private static PurchaseInteraction NewtAltar(StandInScene scene, float x = 30f)
        {
            var altar = scene.Add<PurchaseInteraction>("NewtStatue", x);
            // The Shop portal type on a PortalStatueBehavior is what makes the tests expect a
            // newt-altar marker for this object.
            altar.gameObject.AddComponent<PortalStatueBehavior>().portalType = PortalStatueBehavior.PortalType.Shop;
            return altar;
        }

        [Fact]
        public void TeleporterGongAndNewtAltarAreMarkedInOneRescan()
        {
            using var scene = new StandInScene();
            var teleporter = scene.Add<TeleporterInteraction>("Teleporter1", 10f);
            TrialGongInteraction gong = Gong(scene);
            PurchaseInteraction altar = NewtAltar(scene);
            var support = new SceneMarkerSupport(scene.Locater, scene.Config, scene.Logger);

            support.Rescan();

            // One rescan marks all three targets: teleporter, gong and altar.
            Assert.Equal(3, scene.Registry.Count);
            Assert.Equal(scene.Locater.teleporterColor.Value, scene.Marker(teleporter.gameObject).spriteBaseColor);
            ChargeIndicatorController gongMarker = scene.Marker(gong.gameObject);
            Assert.Equal(GongColor, gongMarker.spriteChargingColor);
            Assert.Equal(GongColor, gongMarker.iconSprites[0].color);
            Assert.True(gongMarker.iconSprites[0].sprite);
            // The gong at (20, 0, 0) gets its marker at (20, 11, 0), which is 11 units above the
            // target.
            Assert.Equal(new Vector3(20f, 11f, 0f), gongMarker.transform.position);
            Assert.Equal(scene.Locater.newtAltarColor.Value, scene.Marker(altar.gameObject).spriteFlashColor);
            Assert.Equal("LocaterFix_NewtAltarMarker", scene.Registry[altar.gameObject].name);

            // Once the gong is unavailable, the next rescan must destroy its marker and drop its
            // registry entry, so the count falls from 3 to 2.
            gong.Network_available = false;
            support.Rescan();

            // A destroyed Unity object compares as false, so this confirms the marker was
            // destroyed and not merely unregistered.
            Assert.False(gongMarker);
            Assert.False(scene.Registry.ContainsKey(gong.gameObject));
            Assert.Equal(2, scene.Registry.Count);
        }

        [Fact]
        public void GongMarkedOnlyInItsWaitStateAndWhileTheLocalInteractorMayUseIt()
        {
            using var scene = new StandInScene();
            TrialGongInteraction gong = Gong(scene);
            // The local body sits at x 0 and is registered as a LocalUser with an Interactor, so
            // the gong at x 20 is checked with a local interactor present.
            scene.SetLocalBody(0f);
            var support = new SceneMarkerSupport(scene.Locater, scene.Config, scene.Logger);

            // With a plain EntityState the gong is outside its wait state and must stay unmarked;
            // switching back to the wait state gives exactly one marker.
            gong.trialGongState = new EntityState();
            support.Rescan();
            Assert.Empty(scene.Registry);

            gong.trialGongState = new GongWaitForInteraction();
            support.Rescan();
            Assert.Single(scene.Registry);
        }

        [Fact]
        public void OnlyAnActiveTeleporterOutsideAGongIsReal()
        {
            using var scene = new StandInScene();
            var real = scene.Add<TeleporterInteraction>("Teleporter1");
            var model = scene.Make("TeleporterModel");
            var gong = Gong(scene);
            // This object carries a TeleporterInteraction but is parented under the gong, which
            // must disqualify it.
            var underGong = scene.Make("Teleporter2", 0f, gong.gameObject);
            underGong.AddComponent<TeleporterInteraction>();

            Assert.True(SceneMarkerSupport.IsRealTeleporter(real.gameObject));
            Assert.False(SceneMarkerSupport.IsRealTeleporter(model));
            Assert.False(SceneMarkerSupport.IsRealTeleporter(underGong));
            // IsRealTeleporter needs a non-null, active object with a TeleporterInteraction that
            // is not under a gong; each assert removes one of these conditions.
            Assert.False(SceneMarkerSupport.IsRealTeleporter(null));
            real.gameObject.SetActive(false);
            Assert.False(SceneMarkerSupport.IsRealTeleporter(real.gameObject));
        }

        [Fact]
        public void TeleporterYieldsToTeleShowReduxOnlyWhenItAlwaysShows()
        {
            using var scene = new StandInScene();
            var support = new SceneMarkerSupport(scene.Locater, scene.Config, scene.Logger);
            // With only Locater loaded, the teleporter is shown.
            Assert.True(support.ShouldShowTeleporter());

            var teleShow = scene.Load<TeleShowReduxPlugin>();
            // Loading TeleShowRedux alone changes nothing; only its Always Show option does.
            Assert.True(support.ShouldShowTeleporter());

            teleShow.Config.Bind("General", "Always Show", false, "").Value = true;
            Assert.False(support.ShouldShowTeleporter());

            // Turning off the fix's duplicate-hiding option brings the teleporter marker back even
            // while TeleShowRedux always shows.
            scene.Config.Bind("Teleporter markers", "Hide duplicate teleporter marker", true, "").Value = false;
            Assert.True(support.ShouldShowTeleporter());

            // Locater's own showTeleporter switch overrides every other option and hides the
            // marker.
            scene.Locater.showTeleporter.Value = false;
            Assert.False(support.ShouldShowTeleporter());
        }

        [Fact]
        public void AltarRulesTellNewtFromGoldAndShowNewtOnlyWhenAllowed()
        {
            // A Shop portal with the newt name token is a newt altar, while a Goldshores portal,
            // or the last flag set, makes a Shop portal gold.
            Assert.Equal(AltarKind.Newt, AltarTargetRules.Classify(AltarPortalKind.Shop, true, "NEWT_STATUE_NAME", false));
            Assert.Equal(AltarKind.Gold, AltarTargetRules.Classify(AltarPortalKind.Goldshores, true, null, false));
            Assert.Equal(AltarKind.Gold, AltarTargetRules.Classify(AltarPortalKind.Shop, true, null, true));
            Assert.Equal(AltarKind.Gold, AltarTargetRules.Classify(AltarPortalKind.None, true, "SHRINE_GOLDSHORES_NAME", false));
            // The name-token match is case-sensitive, so the lowercase token falls through to
            // Other.
            Assert.Equal(AltarKind.Other, AltarTargetRules.Classify(AltarPortalKind.None, true, "shrine_goldshores_name", false));
            Assert.Equal(AltarKind.Other, AltarTargetRules.Classify(AltarPortalKind.CoinSlot, true, null, false));
            Assert.Equal(AltarKind.Other, AltarTargetRules.Classify(AltarPortalKind.Shop, false, null, true));

            // ShowNewt needs the Newt kind and all three flags true; clearing any single flag
            // hides the marker.
            Assert.True(AltarTargetRules.ShowNewt(AltarKind.Newt, true, true, true));
            Assert.False(AltarTargetRules.ShowNewt(AltarKind.Gold, true, true, true));
            Assert.False(AltarTargetRules.ShowNewt(AltarKind.Newt, false, true, true));
            Assert.False(AltarTargetRules.ShowNewt(AltarKind.Newt, true, false, true));
            Assert.False(AltarTargetRules.ShowNewt(AltarKind.Newt, true, true, false));
        }

        [Fact]
        public void UsedNewtAltarAndEndedRunLoseTheirMarkers()
        {
            using var scene = new StandInScene();
            PurchaseInteraction altar = NewtAltar(scene);
            scene.Add<TeleporterInteraction>("Teleporter1");
            var support = new SceneMarkerSupport(scene.Locater, scene.Config, scene.Logger);
            support.Rescan();

            // A used altar loses its marker on the next rescan, leaving only the teleporter's.
            altar.available = false;
            support.Rescan();
            Assert.Single(scene.Registry);

            // Destroying the Run object ends the run, and the next rescan must then clear every
            // marker.
            Object.Destroy(Run.instance.gameObject);
            support.Rescan();
            Assert.Empty(scene.Registry);
        }

        [Fact]
        public void PrepareStaticMarkerFreezesTheMarkerInItsBaseColour()
        {
            using var scene = new StandInScene();
            var target = scene.Make("Chest1");
            scene.Locater.CreateChestIndicator(Vector3.up, target, "Chest");
            ChargeIndicatorController controller = scene.Marker(target);
            controller.spriteBaseColor = GongColor;
            // PrepareStaticMarker is private and static, so it is reached by reflection with the
            // marker object as its single argument.
            MethodInfo prefix = typeof(LocaterFixPlugin).GetMethod("PrepareStaticMarker", BindingFlags.NonPublic | BindingFlags.Static);

            prefix.Invoke(null, new object[] { scene.Registry[target] });
            // An object without a controller and a null argument must both pass without throwing,
            // because Invoke would surface any exception as a test failure.
            prefix.Invoke(null, new object[] { scene.Make("NoController") });
            prefix.Invoke(null, new object[] { null });

            // The controller is disabled and its texts are hidden, but the icon keeps the base
            // colour and the marker object stays active.
            Assert.False(controller.enabled);
            Assert.Equal(GongColor, controller.iconSprites[0].color);
            Assert.False(controller.chargingText.gameObject.activeInHierarchy);
            Assert.False(controller.pingText.gameObject.activeInHierarchy);
            Assert.True(controller.gameObject.activeInHierarchy);
        }

        [Fact]
        public void BeforeLocaterScanAndDisposeRemoveAllAndLocatersMarkerIsAdopted()
        {
            using var scene = new StandInScene();
            var teleporter = scene.Add<TeleporterInteraction>("Teleporter1");
            Gong(scene);
            var support = new SceneMarkerSupport(scene.Locater, scene.Config, scene.Logger);
            support.Rescan();
            Assert.Equal(2, scene.Registry.Count);

            // BeforeLocaterScan removes every marker the fix placed, so that Locater's own scan
            // starts from an empty registry.
            support.BeforeLocaterScan();
            Assert.Empty(scene.Registry);

            scene.Locater.ScanAndCreateMarkers();
            GameObject locaters = scene.Registry[teleporter.gameObject];
            support.Rescan();
            // Rescan adopts the marker Locater made for the teleporter instead of creating
            // another, renames it, and logs created=False.
            Assert.Same(locaters, scene.Registry[teleporter.gameObject]);
            Assert.Equal("LocaterFix_TeleporterMarker", locaters.name);
            Assert.Contains("Teleporter marker tracked: Teleporter1 at (0.00, 0.00, 0.00); created=False", scene.Log);

            // Dispose destroys the adopted marker too, and a later Rescan adds nothing back.
            support.Dispose();
            support.Rescan();
            Assert.Empty(scene.Registry);
            Assert.False(locaters);
        }
    }
}
