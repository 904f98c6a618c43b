/*
 * Checks ExtendedMarkerSupport, which on each Rescan puts one marker per wanted target into
 * scene.Registry, together with the pure rules behind it: VoidCellRules,
 * ExtendedMarkerRules.Portal and ExtendedMarkerGlyphs. The wanted targets are certain shrines, the
 * gold altar, cleansing pools, pages, tomb and wake targets, special portals and the next Void
 * Fields cell. Scene tests build targets with small helpers, call Rescan, and read each marker's
 * ChargeIndicatorController for its colour, icon sprite name and ping label. Several rules depend
 * on state changed between rescans: the local body from SetLocalBody, Language.currentLanguage,
 * config entries bound through scene.Config, and the Run and Stage instances. The last test checks
 * the order of calls around the Locater: BeforeLocaterScan, then the Locater's own scan, then
 * Rescan.
 */
using System;
using System.Linq;
using EntityStates;
using EntityStates.Missions.Arena.NullWard;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace IxvoTec.LocaterFix.Tests
{
    public class ExtendedMarkerTests
    {
        /// <summary>
        /// Each test makes its own support over the scene's Locater, config and logger.
        /// </summary>
        private static ExtendedMarkerSupport Support(StandInScene scene) => new ExtendedMarkerSupport(scene.Locater, scene.Config, scene.Logger);

        /// <summary>
        /// Reads the name of the marker's first icon sprite, which the assertions use to tell the
        /// marker kinds apart.
        /// </summary>
        private static string Icon(StandInScene scene, Component target) => scene.Marker(target.gameObject).iconSprites[0].sprite.name;

        private static bool Marked(StandInScene scene, Component target) => scene.Registry.ContainsKey(target.gameObject);

        /// <summary>
        /// A shrine is a PurchaseInteraction with the shrine behaviour on the same object, so
        /// whether it is marked also depends on the purchase being available.
        /// </summary>
        private static T Shrine<T>(StandInScene scene, string name) where T : Component
        {
            var purchase = scene.Add<PurchaseInteraction>(name);
            purchase.gameObject.AddComponent<T>();
            return purchase.GetComponent<T>();
        }

        /// <summary>
        /// Adds a GenericInteraction at x 0 with the given context token, optionally under parent,
        /// so an exit or a teleporter can be found through the hierarchy.
        /// </summary>
        private static GenericInteraction Portal(StandInScene scene, string token, GameObject parent = null)
        {
            var portal = scene.Make("Portal", 0f, parent).AddComponent<GenericInteraction>();
            portal.contextToken = token;
            return portal;
        }

        /// <summary>
        /// Builds the Void Fields with two wards, of which only the second is a cell: it has a
        /// PurchaseInteraction and is in WardOnAndReady at x 42.4. With 2 of 5 rounds cleared, the
        /// label reads 3/5.
        /// </summary>
        private static (ArenaMissionController, PurchaseInteraction) VoidFields(StandInScene scene)
        {
            var mission = scene.Add<ArenaMissionController>("ArenaMissionController");
            var cell = scene.Add<PurchaseInteraction>("NullSafeZone", 42.4f);
            cell.gameObject.AddComponent<EntityStateMachine>().state = new WardOnAndReady();
            mission.nullWards = new[] { scene.Make("NullSafeZone0"), cell.gameObject };
            mission.clearedRounds = 2;
            mission.totalRoundsMax = 5;
            return (mission, cell);
        }

        [Fact]
        public void WantedTargetsGetOneMarkerEachWithTheirKindsColourIconAndLabel()
        {
            using var scene = new StandInScene();
            // A local body at x 0 is what gives the cell label its distance part.
            scene.SetLocalBody(0f);
            Language.currentLanguage = new Language { name = "en" };
            // Only the shop portal's name token is translated, so that portal's label is the
            // translated name.
            Language.currentLanguage.stringsByToken["PORTAL_SHOP_NAME"] = "Bazaar Portal";
            var compulsion = Shrine<ShrineCompulsionBehaviour>(scene, "ShrineCompulsion");
            var pool = scene.Add<ShrineCleanseBehavior>("ShrineCleanse");
            var book = scene.Add<PickupPickerController>("CursedBook");
            book.gameObject.AddComponent<CursedBookDramaticPickup>();
            var portal = Portal(scene, "PORTAL_SHOP_CONTEXT");
            portal.gameObject.AddComponent<SceneExitController>();
            var (_, cell) = VoidFields(scene);
            var support = Support(scene);

            support.Rescan();

            // Five targets are wanted: the compulsion shrine, the cleansing pool, the cursed book,
            // the shop portal and the ready cell.
            Assert.Equal(5, scene.Registry.Count);
            Assert.Equal(StandInScene.Hex(0xE0, 0xA0, 0x60), scene.Marker(compulsion.gameObject).spriteBaseColor);
            Assert.Equal("LocaterFix_CompulsionIcon", Icon(scene, compulsion));
            Assert.Equal(StandInScene.Hex(0x99, 0xDD, 0xFF), scene.Marker(pool.gameObject).iconSprites[0].color);
            Assert.Equal("LocaterFix_CleansingPoolIcon", Icon(scene, pool));
            Assert.Equal("LocaterFix_PageIcon", Icon(scene, book));
            ChargeIndicatorController portalMarker = scene.Marker(portal.gameObject);
            Assert.Equal(StandInScene.Hex(0x60, 0xBF, 0xFF), portalMarker.spriteChargedColor);
            Assert.Equal("LocaterFix_PortalIcon", Icon(scene, portal));
            Assert.Equal("Bazaar Portal", portalMarker.pingText.text);
            Assert.True(portalMarker.pingText.gameObject.activeInHierarchy);
            ChargeIndicatorController cellMarker = scene.Marker(cell.gameObject);
            Assert.Equal(StandInScene.Hex(0xC8, 0x8C, 0xFF), cellMarker.spriteFlashColor);
            Assert.Equal("LocaterFix_VoidCellIcon", Icon(scene, cell));
            // The next cell is the cleared rounds plus one, 2 + 1 = 3 of 5. The 42.4 gap from the
            // body at x 0 is shown rounded to 42 m.
            Assert.Equal("Next cell 3/5 · 42 m", cellMarker.pingText.text);
            // The cleansing pool's marker carries a label object, but it stays inactive.
            Assert.False(scene.Marker(pool.gameObject).pingText.gameObject.activeInHierarchy);
            Assert.Equal(new Vector3(42.4f, 11f, 0f), cellMarker.transform.position);
            Assert.Equal("LocaterFix_VoidCellMarker", scene.Registry[cell.gameObject].name);

            // A second Rescan keeps the existing markers, so there are still five entries and no
            // duplicates.
            support.Rescan();
            Assert.Equal(5, scene.Registry.Count);
        }

        [Fact]
        public void PurchasesAreMarkedByShrineOrAltarWhileAvailable()
        {
            using var scene = new StandInScene();
            var dread = Shrine<ShrineDreadBehavior>(scene, "ShrineDread");
            var death = Shrine<ShrineDeathBehavior>(scene, "ShrineDeath");
            var catastrophe = Shrine<ShrineCatastropheBehavior>(scene, "ShrineCatastrophe");
            var used = Shrine<ShrineCompulsionBehaviour>(scene, "ShrineCompulsionUsed");
            // This shrine is already used, and an unavailable purchase gets no marker.
            used.GetComponent<PurchaseInteraction>().available = false;
            var gold = scene.Add<PurchaseInteraction>("GoldshoresBeacon");
            gold.isGoldShrine = true;
            // The statue behaviour on a purchase and a plain chest are not wanted kinds, so
            // neither is marked.
            var newt = Shrine<PortalStatueBehavior>(scene, "NewtStatue");
            var chest = scene.Add<PurchaseInteraction>("Chest1");

            Support(scene).Rescan();

            Assert.Equal("LocaterFix_DreadIcon", Icon(scene, dread));
            Assert.Equal("LocaterFix_DeathIcon", Icon(scene, death));
            Assert.Equal("LocaterFix_CatastropheIcon", Icon(scene, catastrophe));
            Assert.Equal("LocaterFix_GoldAltarIcon", Icon(scene, gold));
            Assert.False(Marked(scene, used));
            Assert.False(Marked(scene, newt));
            Assert.False(Marked(scene, chest));
        }

        [Fact]
        public void PagesNeedThePageTierAndAGroundPageNeedsALocalInteractor()
        {
            using var scene = new StandInScene();
            // The test treats the pickup registered with tier 12 as a page, while the Tier1 pickup
            // is an ordinary item.
            PickupIndex page = PickupCatalog.Register(new PickupDef { itemTier = (ItemTier)12 });
            PickupIndex item = PickupCatalog.Register(new PickupDef { itemTier = ItemTier.Tier1 });
            var ground = scene.Add<GenericPickupController>("GroundPage");
            ground.pickup.pickupIndex = page;
            var groundItem = scene.Add<GenericPickupController>("GroundItem");
            groundItem.pickup.pickupIndex = item;
            // Builds a picker with its own availability and an option list, where each option is a
            // pickup index with its own availability.
            PickupPickerController Picker(string name, bool available, params PickupPickerController.Option[] options)
            {
                var picker = scene.Add<PickupPickerController>(name);
                picker.available = available;
                picker.options = options;
                return picker;
            }
            PickupPickerController.Option Option(PickupIndex index, bool available) => new PickupPickerController.Option { pickup = new UniquePickup { pickupIndex = index }, available = available };
            // This picker is marked because one available option is a page, even though an
            // ordinary item sits beside it.
            var pagePicker = Picker("PagePicker", true, Option(item, true), Option(page, true));
            // Unmarked, because the only page option is taken.
            var takenPage = Picker("TakenPage", true, Option(page, false));
            // Unmarked, because the whole picker is unavailable even though its page option is
            // open.
            var closed = Picker("ClosedPicker", false, Option(page, true));
            var support = Support(scene);

            // Without a local body, only pickers are marked. The ground page waits for
            // SetLocalBody, and the ground item never qualifies.
            support.Rescan();
            Assert.False(Marked(scene, ground));
            Assert.True(Marked(scene, pagePicker));
            Assert.False(Marked(scene, takenPage));
            Assert.False(Marked(scene, closed));

            scene.SetLocalBody(0f);
            support.Rescan();
            Assert.True(Marked(scene, ground));
            Assert.False(Marked(scene, groundItem));
        }

        [Fact]
        public void TombConceptShrinesAndWakeTargetsFollowTheWake()
        {
            using var scene = new StandInScene();
            // The wake keeps its default NotAlive status, so its GetInteractability answers
            // Available and the tomb is marked.
            var wake = scene.Add<WakeController>("AncientTomb");
            var accept = scene.Add<GrantHexesController>("HallowingAccept");
            accept.gameObject.AddComponent<HallowingShrineSplitNode>();
            var reroll = scene.Add<DrainItemsAndDropMultiChoicePotentialController>("HallowingReroll");
            reroll.gameObject.AddComponent<HallowingShrineSplitNode>();
            var loose = scene.Add<GrantHexesController>("HexesWithoutNode");
            var flower = scene.Add<HelpWakeController>("PeaceFlower");
            var conduit = scene.Add<WakeDonationController>("SoulConduit");
            var fallen = scene.Add<WakeDonationController>("FallenShaman");
            fallen.alive = false;
            var dagger = scene.Add<WakeStop>("SacrificialDagger");
            var support = Support(scene);

            support.Rescan();
            Assert.Equal("LocaterFix_AncientTombIcon", Icon(scene, wake));
            // The hallowing node is not marked until a local body exists.
            Assert.False(Marked(scene, accept));

            scene.SetLocalBody(0f);
            support.Rescan();
            Assert.Equal("LocaterFix_ConceptAcceptIcon", Icon(scene, accept));
            Assert.Equal("LocaterFix_ConceptRerollIcon", Icon(scene, reroll));
            // Hexes without HallowingShrineSplitNode do not count. The flower, the conduit and the
            // dagger stay hidden while the wake is not ongoing.
            Assert.False(Marked(scene, loose));
            Assert.False(Marked(scene, flower) || Marked(scene, conduit) || Marked(scene, dagger));

            // Disabling accept and starting the wake swaps the markers. The accept shrine and the
            // now-disabled tomb lose theirs, and the flower, the living conduit and the dagger
            // gain theirs. The fallen conduit, whose alive is false, stays unmarked.
            accept.interactability = Interactability.Disabled;
            wake.missionStatus = WakeController.MissionStatus.Ongoing;
            support.Rescan();
            Assert.False(Marked(scene, accept));
            Assert.False(Marked(scene, wake));
            Assert.Equal("LocaterFix_PeaceFlowerIcon", Icon(scene, flower));
            Assert.Equal("LocaterFix_WakeTargetIcon", Icon(scene, conduit));
            Assert.Equal("LocaterFix_WakeStopIcon", Icon(scene, dagger));
            Assert.False(Marked(scene, fallen));
        }

        [Fact]
        public void PortalsNeedAnExitAListedTokenAndNoTeleporter()
        {
            using var scene = new StandInScene();
            // This language has no strings, so GetString returns each token unchanged and the
            // labels asserted below are the rule's fallbacks.
            Language.currentLanguage = new Language { name = "en" };
            var exitParent = scene.Add<SceneExitController>("PortalRoot");
            // This portal finds its exit on the parent object.
            var childPortal = Portal(scene, "PORTAL_GOLDSHORES_CONTEXT", exitParent.gameObject);
            var listed = Portal(scene, "PORTAL_ARENA_CONTEXT");
            // This portal finds its exit as a persistent target of its onActivation event.
            listed.onActivation.persistentTargets.Add(scene.Add<SceneExitController>("Exit"));
            // There is no exit on or above this portal, so it stays unmarked.
            var noExit = Portal(scene, "PORTAL_VOID_CONTEXT");
            var teleporter = scene.Add<TeleporterInteraction>("Teleporter1");
            // This portal has an exit, but it sits under the teleporter, which the rule refuses.
            var onTeleporter = Portal(scene, "PORTAL_SHOP_CONTEXT", teleporter.gameObject);
            onTeleporter.gameObject.AddComponent<SceneExitController>();
            // An unlisted token and a listed but disabled portal both stay unmarked, which leaves
            // two markers in all.
            var unknown = Portal(scene, "PORTAL_UNKNOWN_CONTEXT", exitParent.gameObject);
            var closed = Portal(scene, "PORTAL_MYSTERYSPACE_CONTEXT", exitParent.gameObject);
            closed.interactability = Interactability.Disabled;
            var support = Support(scene);

            support.Rescan();

            ChargeIndicatorController gold = scene.Marker(childPortal.gameObject);
            Assert.Equal("Gold portal", gold.pingText.text);
            Assert.Equal(StandInScene.Hex(0xFF, 0xD3, 0x4D), gold.pingText.color);
            Assert.Equal("Null portal", scene.Marker(listed.gameObject).pingText.text);
            Assert.Equal(2, scene.Registry.Count);

            // Switching type labels off hides the label on the same marker object without removing
            // the marker.
            scene.Config.Bind("Special portals", "Show type labels", true, "").Value = false;
            support.Rescan();
            Assert.False(gold.pingText.gameObject.activeInHierarchy);
        }

        [Fact]
        public void VoidCellIsMarkedOnlyWhileReadyAndItsLabelFollowsTheLanguage()
        {
            using var scene = new StandInScene();
            // The zh-CN language selects the Chinese label. With no local body, the distance part
            // is left out.
            Language.currentLanguage = new Language { name = "zh-CN" };
            var (mission, cell) = VoidFields(scene);
            var support = Support(scene);

            support.Rescan();
            Assert.Equal("下一个牢房 3/5", scene.Marker(cell.gameObject).pingText.text);

            scene.Config.Bind("Void Fields cells", "Show cell label", true, "").Value = false;
            support.Rescan();
            Assert.False(scene.Marker(cell.gameObject).pingText.gameObject.activeInHierarchy);

            // A cell that is not in WardOnAndReady loses its marker.
            cell.GetComponent<EntityStateMachine>().state = new EntityState();
            support.Rescan();
            Assert.Empty(scene.Registry);

            cell.GetComponent<EntityStateMachine>().state = new WardOnAndReady();
            // With 5 of 5 rounds cleared, no cell is left to mark, even one in the ready state.
            mission.clearedRounds = 5;
            support.Rescan();
            Assert.Empty(scene.Registry);
        }

        [Fact]
        public void VoidCellRulesMarkAndLabelOnlyRoundsStillToClear()
        {
            // ShouldMark needs all four flags true and a cleared count from 0 up to one below the
            // total. A count of 9 of 9, a count of -1 and a total of 0 are all refused.
            Assert.True(VoidCellRules.ShouldMark(true, true, true, true, 0, 9));
            Assert.False(VoidCellRules.ShouldMark(false, true, true, true, 0, 9));
            Assert.False(VoidCellRules.ShouldMark(true, false, true, true, 0, 9));
            Assert.False(VoidCellRules.ShouldMark(true, true, false, true, 0, 9));
            Assert.False(VoidCellRules.ShouldMark(true, true, true, false, 0, 9));
            Assert.False(VoidCellRules.ShouldMark(true, true, true, true, 9, 9));
            Assert.False(VoidCellRules.ShouldMark(true, true, true, true, -1, 9));
            Assert.False(VoidCellRules.ShouldMark(true, true, true, true, 0, 0));

            // The label shows the cleared count plus one over the total, adds the metres unless
            // the distance is negative, and is in Chinese when the last flag is true. It is empty
            // when the count is out of range: 0 of 9 gives 1/9 with 0 m, and 8 of 9 with a
            // distance of -1 gives 9/9 with no distance.
            Assert.Equal("Next cell 1/9 · 0 m", VoidCellRules.Label(0, 9, 0, false));
            Assert.Equal("Next cell 9/9", VoidCellRules.Label(8, 9, -1, false));
            Assert.Equal("下一个牢房 2/3 · 7 m", VoidCellRules.Label(1, 3, 7, true));
            Assert.Equal(string.Empty, VoidCellRules.Label(3, 3, 7, false));
            Assert.Equal(string.Empty, VoidCellRules.Label(-1, 3, 7, false));
        }

        [Fact]
        public void PortalRuleMatchesListedTokensExactlyAndRefusesTeleporters()
        {
            // Portal takes the context token, whether an exit was found and whether the portal
            // sits on a teleporter. A match gives a fallback label and a name token, and anything
            // else gives null.
            Assert.Equal("Soul portal exit", ExtendedMarkerRules.Portal("PORTAL_TRIAL_EXIT_CONTEXT", true, false).Fallback);
            Assert.Equal("PORTAL_TRIAL_NAME", ExtendedMarkerRules.Portal("PORTAL_TRIAL_ENTRY_CONTEXT", true, false).NameToken);
            Assert.Null(ExtendedMarkerRules.Portal("PORTAL_TRIAL_EXIT_CONTEXT", false, false));
            Assert.Null(ExtendedMarkerRules.Portal("PORTAL_TRIAL_EXIT_CONTEXT", true, true));
            // Tokens must match exactly, so a lowercase token, an empty string and null all give
            // null.
            Assert.Null(ExtendedMarkerRules.Portal("portal_shop_context", true, false));
            Assert.Null(ExtendedMarkerRules.Portal("", true, false));
            Assert.Null(ExtendedMarkerRules.Portal(null, true, false));
            // No context token appears twice in the table.
            Assert.Equal(ExtendedMarkerRules.Portals.Length, ExtendedMarkerRules.Portals.Select(p => p.ContextToken).Distinct().Count());
        }

        [Fact]
        public void EveryKindRasterizesAVisibleIcon()
        {
            // Each kind's glyph is a 64 by 64 alpha mask, one byte per pixel, and must have more
            // than 100 fully opaque pixels.
            foreach (ExtraMarkerKind kind in Enum.GetValues<ExtraMarkerKind>())
            {
                byte[] alpha = ExtendedMarkerGlyphs.Rasterize(kind);
                Assert.Equal(64 * 64, alpha.Length);
                Assert.True(alpha.Count(a => a == 255) > 100, kind + " draws no icon");
            }
        }

        [Fact]
        public void KindSwitchedOffLosesItsMarker()
        {
            using var scene = new StandInScene();
            var pool = scene.Add<ShrineCleanseBehavior>("ShrineCleanse");
            var support = Support(scene);
            support.Rescan();

            // Turning this kind off makes the next Rescan drop the entry and destroy its marker.
            scene.Config.Bind("Cleansing pool", "Show cleansing pools", true, "").Value = false;
            GameObject marker = scene.Registry[pool.gameObject];
            support.Rescan();

            Assert.Empty(scene.Registry);
            Assert.False(marker);
        }

        [Fact]
        public void MarkersComeBackAfterLocatersScanAndGoOnDispose()
        {
            using var scene = new StandInScene();
            var pool = scene.Add<ShrineCleanseBehavior>("ShrineCleanse");
            var chest = scene.Add<PurchaseInteraction>("Chest1");
            var support = Support(scene);
            support.Rescan();
            GameObject first = scene.Registry[pool.gameObject];

            // BeforeLocaterScan destroys the support's markers at once, so the Locater's scan
            // starts from its own entries. The Rescan after it puts the pool marker back and
            // leaves the Locater's chest marker as it is.
            support.BeforeLocaterScan();
            Assert.False(first);
            scene.Locater.ScanAndCreateMarkers();
            GameObject locaters = scene.Registry[chest.gameObject];
            support.Rescan();

            Assert.Equal("LocaterFix_CleansingPoolIcon", Icon(scene, pool));
            Assert.Same(locaters, scene.Registry[chest.gameObject]);

            // With no Run, nothing extended is marked.
            Object.Destroy(Run.instance.gameObject);
            support.Rescan();
            Assert.False(Marked(scene, pool));

            // A new Run lets Rescan mark again. After Dispose, Rescan adds nothing back, and only
            // the Locater's chest marker is left.
            scene.Add<Run>("Run");
            support.Rescan();
            support.Dispose();
            support.Rescan();
            Assert.Same(locaters, Assert.Single(scene.Registry).Value);
        }
    }
}
