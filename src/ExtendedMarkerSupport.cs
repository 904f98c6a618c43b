// Compound Locater extended marker support.
#nullable enable
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using RoR2;
using RoR2.UI;
using TMPro;

namespace IxvoTec.LocaterFix
{
    // Markers are added to Locater's own collection, preserving its visibility
    // and positioning rules. Ownership prevents removing markers that belong
    // to the base locater or another mod.
    internal sealed class ExtendedMarkerSupport : IDisposable
    {
        /// <summary>
        /// The cast turns the raw value 12 into an ItemTier; pickups whose definition reports this
        /// tier are treated as page pickups in Discover, both on the ground and among picker
        /// options.
        /// </summary>
        private const ItemTier PageTier = (ItemTier)12;

        /// <summary>
        /// This is the Locater plugin instance itself. Every reflected member below is read from or
        /// invoked on it, and `!locater` checks guard against it having been destroyed.
        /// </summary>
        private readonly BaseUnityPlugin locater;
        private readonly ManualLogSource logger;
        private readonly MethodInfo factory;
        /// <summary>
        /// registryField is Locater's dictionary from target object to marker. hiddenField is its
        /// flag for whether markers are currently hidden. Both are read on every use, so changes
        /// Locater makes between scans are picked up.
        /// </summary>
        private readonly FieldInfo registryField, hiddenField;
        private readonly Dictionary<ExtraMarkerKind, ConfigEntry<bool>> enabled = new Dictionary<ExtraMarkerKind, ConfigEntry<bool>>();
        private readonly Dictionary<ExtraMarkerKind, ConfigEntry<Color>> colors = new Dictionary<ExtraMarkerKind, ConfigEntry<Color>>();
        private readonly Dictionary<ExtraMarkerKind, Sprite> icons = new Dictionary<ExtraMarkerKind, Sprite>();
        private readonly List<Texture2D> textures = new List<Texture2D>();
        /// <summary>
        /// Maps each target to the marker this class created for it. Only these markers are ever
        /// destroyed or unregistered here, so markers Locater or another mod put in the registry
        /// are left alone.
        /// </summary>
        private readonly Dictionary<GameObject, GameObject> owned = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Rebuilt from scratch on each Rescan. A target missing from it at the end of a scan loses
        /// its marker.
        /// </summary>
        private readonly Dictionary<GameObject, Target> desired = new Dictionary<GameObject, Target>();
        /// <summary>
        /// A reused buffer, so owned is never modified while it is being enumerated.
        /// </summary>
        private readonly List<GameObject> stale = new List<GameObject>();
        /// <summary>
        /// A target that threw during discovery or marker setup is skipped until its GameObject is
        /// destroyed. Failures are logged once per target, not every half second.
        /// </summary>
        private readonly HashSet<GameObject> failed = new HashSet<GameObject>();
        private readonly ConfigEntry<float> yOffset;
        private readonly ConfigEntry<bool> portalLabels, cellLabels;
        private bool disposed, reportedScanError;

        // Kept together so per-location state is replaced atomically.
        private sealed class Target
        {
            /// <summary>
            /// Kind picks the icon and, for every kind except Portal, the configured color. Portal
            /// carries the portal's own color and name token. Label is used only for Void Fields
            /// cell text.
            /// </summary>
            internal ExtraMarkerKind Kind;
            internal PortalStyle? Portal; internal string? Label;
            internal Target(ExtraMarkerKind kind, PortalStyle? portal = null, string? label = null) { Kind = kind; Portal = portal; Label = label; }
        }

        internal ExtendedMarkerSupport(BaseUnityPlugin original, ConfigFile config, ManualLogSource log)
        {
            // `DeclaredMethod` and `DeclaredField` only find members declared on the plugin's
            // runtime type itself, not on its base classes. Any member that is not found comes
            // back as null and is rejected just below.
            locater = original; logger = log; var t = original.GetType();
            factory = AccessTools.DeclaredMethod(t, "CreateChestIndicator");
            registryField = AccessTools.DeclaredField(t, "shrineIndicators");
            hiddenField = AccessTools.DeclaredField(t, "markersHidden");
            var offset = AccessTools.DeclaredField(t, "markerYOffset");
            // If the field is absent, or its value is not a `ConfigEntry<float>`, yOffset ends up
            // null. The check on the next line then rejects it.
            yOffset = offset == null ? null! : (offset.GetValue(original) as ConfigEntry<float>)!;
            // Construction fails with an exception instead of producing a half-working instance
            // when any of the four reflected members is missing.
            if (factory == null || registryField == null || hiddenField == null || yOffset == null)
                throw new MissingMemberException("Locater extended-marker integration is unavailable.");

            Bind(config, ExtraMarkerKind.Page, "Pages", "Show pages", "禁忌知识与书页 / Eldritch Knowledge and pages", "CC88FFFF");
            Bind(config, ExtraMarkerKind.AncientTomb, "Ancient tomb", "Show ancient tomb", "可开启苏醒的古墓 / Available ancient tomb", "B0A0CCFF");
            Bind(config, ExtraMarkerKind.Compulsion, "Compulsion shrine", "Show compulsion shrines", "强制神龛 / Shrines of Compulsion", "E0A060FF");
            Bind(config, ExtraMarkerKind.Dread, "Dread shrine", "Show dread shrines", "恩库哈娜的赠礼 / Gifts of N'kuhana", "88BB77FF");
            Bind(config, ExtraMarkerKind.Death, "Death shrine", "Show death shrines", "怨恨神龛 / Shrines of Resentment", "EE7788FF");
            Bind(config, ExtraMarkerKind.Catastrophe, "Catastrophe shrine", "Show catastrophe shrines", "陨落神龛 / Shrines of Catastrophe", "FF9955FF");
            Bind(config, ExtraMarkerKind.ConceptAccept, "Concept accept shrine", "Show concept accept", "观念神龛：接受 / Hallowing shrine: accept", "FFDD88FF");
            Bind(config, ExtraMarkerKind.ConceptReroll, "Concept reroll shrine", "Show concept reroll", "观念神龛：重置 / Hallowing shrine: reroll", "88DDFFFF");
            Bind(config, ExtraMarkerKind.GoldAltar, "Gold altar", "Show gold altars", "黄金祭坛 / Altars of Gold", "FFD34DFF");
            Bind(config, ExtraMarkerKind.CleansingPool, "Cleansing pool", "Show cleansing pools", "净化池；无可净化物品时也显示 / Cleansing pools, including when inventory is unsuitable", "99DDFFFF");
            Bind(config, ExtraMarkerKind.Portal, "Special portals", "Show special portals", "已生成且有出口交互的特殊传送门；按类型使用固定颜色 / Spawned special portals with exit interactions; colors depend on type", "FFFFFFFF");
            Bind(config, ExtraMarkerKind.PeaceFlower, "Wake peace flowers", "Show peace flowers", "仅苏醒进行中显示和平之花 / Peace flowers during an active Wake only", "EEFFBBFF");
            Bind(config, ExtraMarkerKind.WakeTarget, "Wake defense targets", "Show defense targets", "仅苏醒进行中显示存活灵魂导管/萨满 / Living soul conduits/shamans during an active Wake only", "66EEDDFF");
            Bind(config, ExtraMarkerKind.WakeStop, "Wake stop dagger", "Show stop dagger", "仅苏醒进行中显示结束事件的祭祀匕首 / Stop-event sacrificial dagger during an active Wake only", "FF7777FF");
            Bind(config, ExtraMarkerKind.VoidCell, "Void Fields cells", "Show next cell", "标记虚空之境中当前待开启的牢房；开启后移除，下一处就绪后转移 / Mark the ready-to-activate Void Fields cell; remove on activation and follow the next ready cell", "C88CFFFF");
            cellLabels = config.Bind("Void Fields cells", "Show cell label", true, "显示下一个牢房的轮次和直线距离；文字随游戏语言切换中英文 / Show next-cell round and straight-line distance; Chinese or English follows game language");
            portalLabels = config.Bind("Special portals", "Show type labels", true, "在特殊传送门图标旁显示本地化类型文字。Display localized type labels beside special portal icons.");
        }

        private void Bind(ConfigFile config, ExtraMarkerKind kind, string section, string key, string description, string color)
        {
            // Each kind is enabled by default. The entry is read at every Add, so toggling it
            // removes or restores the markers of that kind on the next scan.
            enabled[kind] = config.Bind(section, key, true, description);
            // Portal has no single color entry because each portal type carries its own color. As
            // a result, `colors[Portal]` must never be looked up, and EnsureMarker only does so
            // when info.Portal is null.
            if (kind != ExtraMarkerKind.Portal) colors[kind] = config.Bind(section, "Marker color", ParseColor(color), "标记颜色 / Marker color");
            // The texture behind each icon is kept so Dispose can destroy it together with the
            // sprite.
            Texture2D texture; icons[kind] = ExtendedMarkerIcons.Create(kind, out texture); textures.Add(texture);
        }

        /// <summary>
        /// The registry is Locater's own dictionary instance, read through reflection on each
        /// access. Writes to it change Locater's collection directly.
        /// </summary>
        private Dictionary<GameObject, GameObject> Registry => (Dictionary<GameObject, GameObject>)registryField.GetValue(locater);

        internal IEnumerator Monitor()
        {
            var delay = new WaitForSeconds(0.5f);
            // Runs one Rescan, then waits half a second, and repeats. The loop ends on the first
            // check after Dispose sets disposed.
            while (!disposed) { Rescan(); yield return delay; }
        }

        internal void BeforeLocaterScan()
        {
            if (disposed || !locater) return;
            // The keys are copied first because Remove deletes entries from owned. All markers
            // owned here are dropped, so the next Rescan recreates them.
            foreach (var target in new List<GameObject>(owned.Keys)) Remove(target);
        }

        internal void Rescan()
        {
            if (disposed || !locater) return;
            try
            {
                // If there is no active Run, desired stays empty. Every owned marker then becomes
                // stale and is removed below.
                desired.Clear();
                if (Run.instance)
                {
                    var local = LocalUserManager.GetFirstLocalUser();
                    var interactor = local != null && local.cachedBody ? local.cachedBody.GetComponent<Interactor>() : null;
                    var wake = WakeController.instance;
                    // The WakeController reference converts to a bool through Unity's object
                    // check. Wake-only markers require both that it exists and that its mission is
                    // Ongoing.
                    bool wakeActive = ExtendedMarkerRules.ShowWakeSupport(wake, wake && wake.missionStatus == WakeController.MissionStatus.Ongoing);
                    foreach (var instance in InterfaceInstanceTracker<IInteractable>.GetInstancesList())
                    {
                        // Destroyed or inactive interactables are skipped, and so are disabled
                        // Behaviours on the next line. They never enter desired, so their markers
                        // are removed.
                        var component = instance as Component; if (!component || !component.gameObject.activeInHierarchy) continue;
                        var behaviour = component as Behaviour; if (behaviour && !behaviour.isActiveAndEnabled) continue;
                        // A failure on one interactable is recorded against its GameObject and the
                        // loop continues with the rest.
                        try { Discover(component, instance, interactor, wakeActive); }
                        catch (Exception exception) { ReportTargetFailure(component.gameObject, exception); }
                    }
                    // Peace flowers are intentionally standalone HelpWakeController
                    // instances, not purchase interactions, so scan only them.
                    if (wakeActive && enabled[ExtraMarkerKind.PeaceFlower].Value)
                        foreach (var flower in HelpWakeController.instancesList)
                            if (flower && flower.isActiveAndEnabled) Add(flower.gameObject, ExtraMarkerKind.PeaceFlower);
                }
                stale.Clear();
                foreach (var item in owned)
                    if (!item.Key || !item.Value || !desired.ContainsKey(item.Key)) stale.Add(item.Key);
                foreach (var target in stale) Remove(target);
                // Destroyed targets are pruned so failed does not keep growing. A new object is
                // never blocked by an old failure.
                failed.RemoveWhere(target => !target);
                // Runs after stale removal, so a target whose marker was destroyed externally is
                // re-created in the same scan.
                foreach (var item in desired) EnsureMarker(item.Key, item.Value);
            }
            catch (Exception exception)
            {
                // Locater clears/rebuilds its own list while this full scan runs.
                // One exceptional Unity object must not abort the update forever.
                if (!reportedScanError) { reportedScanError = true; logger.LogError("Extended marker scan failed (further scan errors suppressed): " + exception); }
            }
        }

        private void Discover(Component component, IInteractable interaction, Interactor? interactor, bool wakeActive)
        {
            var target = component.gameObject;
            var purchase = component as PurchaseInteraction;
            if (purchase)
            {
                // Void Fields cell interactions are PurchaseInteraction objects,
                // but they belong to the dedicated cell rule, not shrine/pool.
                var mission = ArenaMissionController.instance;
                // A purchase interaction counts as a Void Fields cell only when its GameObject
                // appears in the arena mission's nullWards array.
                bool isVoidCell = mission && mission.nullWards != null && Array.IndexOf(mission.nullWards, target) >= 0;
                if (isVoidCell)
                {
                    var machine = target.GetComponent<EntityStateMachine>();
                    bool clearing = machine && machine.state is EntityStates.Missions.Arena.NullWard.WardOnAndReady;
                    // The cell is marked in the WardOnAndReady state, also passing purchase
                    // availability and round progress to VoidCellRules. The early return below
                    // keeps cells out of the shrine and altar checks whether or not they are
                    // marked.
                    if (VoidCellRules.ShouldMark(mission, true, clearing, purchase!.available, mission!.clearedRounds, mission.totalRoundsMax))
                    {
                        var local = LocalUserManager.GetFirstLocalUser();
                        // Straight-line distance from the local player's body, rounded to whole
                        // units. It is -1 when there is no local body, and the value is passed to
                        // the label builder as is.
                        int distance = local != null && local.cachedBody ? Mathf.RoundToInt(Vector3.Distance(local.cachedBody.corePosition, target.transform.position)) : -1;
                        // Chinese text is chosen when the current language name starts with "zh",
                        // ignoring case.
                        bool chinese = Language.currentLanguage != null && Language.currentLanguage.name.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
                        Add(target, ExtraMarkerKind.VoidCell, null,
                            VoidCellRules.Label(mission!.clearedRounds, mission.totalRoundsMax, distance, chinese));
                    }
                    return;
                }

                // Unavailable shrines and altars, for example ones already used, get no marker.
                if (!purchase!.available) return;
                if (target.GetComponent<ShrineCompulsionBehaviour>()) Add(target, ExtraMarkerKind.Compulsion);
                else if (target.GetComponent<ShrineDreadBehavior>()) Add(target, ExtraMarkerKind.Dread);
                else if (target.GetComponent<ShrineDeathBehavior>()) Add(target, ExtraMarkerKind.Death);
                else if (target.GetComponent<ShrineCatastropheBehavior>()) Add(target, ExtraMarkerKind.Catastrophe);
                else if (SceneMarkerSupport.GetAltarKind(target) == AltarKind.Gold) Add(target, ExtraMarkerKind.GoldAltar);
                return;
            }
            if (component is GenericPickupController pickup)
            {
                var def = PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex);
                // A page on the ground needs a local Interactor and must not report Disabled to
                // it. With no local body, ground pages are not marked.
                if (def != null && def.itemTier == PageTier && interactor && interaction.GetInteractability(interactor) != Interactability.Disabled)
                    Add(target, ExtraMarkerKind.Page);
                return;
            }
            if (component is PickupPickerController picker)
            {
                if (!picker.available) return;
                // A pickup with CursedBookDramaticPickup counts as a page on its own. Otherwise
                // any available option whose pickup has PageTier is enough.
                bool page = target.GetComponent<CursedBookDramaticPickup>();
                if (!page && picker.options != null)
                    foreach (var option in picker.options)
                    {
                        var def = PickupCatalog.GetPickupDef(option.pickup.pickupIndex);
                        if (option.available && def != null && def.itemTier == PageTier) { page = true; break; }
                    }
                if (page) Add(target, ExtraMarkerKind.Page);
                return;
            }
            if (component is WakeController wake)
            {
                // A tomb is marked only before its Wake has started (NotAlive) and while it
                // reports Available to the local interactor.
                if (wake.missionStatus == WakeController.MissionStatus.NotAlive && wake.GetInteractability(interactor) == Interactability.Available)
                    Add(target, ExtraMarkerKind.AncientTomb);
                return;
            }
            if (component is ShrineCleanseBehavior) { Add(target, ExtraMarkerKind.CleansingPool); return; }
            if (component is GrantHexesController || component is DrainItemsAndDropMultiChoicePotentialController)
            {
                // The accept or reroll marker is chosen by component type. Both need a
                // HallowingShrineSplitNode on the same object and must not be Disabled for the
                // local interactor.
                if (target.GetComponent<HallowingShrineSplitNode>() && interactor && interaction.GetInteractability(interactor) != Interactability.Disabled)
                    Add(target, component is GrantHexesController ? ExtraMarkerKind.ConceptAccept : ExtraMarkerKind.ConceptReroll);
                return;
            }
            if (component is WakeDonationController)
            {
                if (wakeActive)
                {
                    // wakeActive guarantees WakeController.instance exists here. Only soul
                    // conduits or shamans that are valid and still alive get markers.
                    var data = WakeController.instance.GetInstanceDataFromGameObject(target);
                    if (data.isValid && data.isAlive) Add(target, ExtraMarkerKind.WakeTarget);
                }
                return;
            }
            if (component is WakeStop) { if (wakeActive) Add(target, ExtraMarkerKind.WakeStop); return; }
            if (component is GenericInteraction generic && generic.interactability != Interactability.Disabled)
            {
                // The exit is searched on the object, then its parents, then its children, and
                // last among persistent listener targets of onActivation. The first match wins.
                var explicitExit = target.GetComponent<SceneExitController>();
                if (!explicitExit) explicitExit = target.GetComponentInParent<SceneExitController>();
                if (!explicitExit) explicitExit = target.GetComponentInChildren<SceneExitController>();
                if (!explicitExit && generic.onActivation != null)
                    for (int i = 0; i < generic.onActivation.GetPersistentEventCount(); i++)
                        if (generic.onActivation.GetPersistentTarget(i) is SceneExitController listed) { explicitExit = listed; break; }
                // The Unity objects convert to bools. Anything with a TeleporterInteraction in its
                // parents or children is excluded, so the teleporter never gets a portal marker.
                var style = ExtendedMarkerRules.Portal(generic.contextToken, explicitExit, target.GetComponentInParent<TeleporterInteraction>() || target.GetComponentInChildren<TeleporterInteraction>());
                // Unlike pages, a portal is still marked when there is no local Interactor. Only
                // an explicit Disabled result hides it.
                if (style != null && (!interactor || interaction.GetInteractability(interactor) != Interactability.Disabled)) Add(target, ExtraMarkerKind.Portal, style);
            }
        }

        /// <summary>
        /// Disabled kinds never reach desired. A later Add for the same target replaces the earlier
        /// Target entry.
        /// </summary>
        private void Add(GameObject target, ExtraMarkerKind kind, PortalStyle? portal = null, string? label = null) { if (enabled[kind].Value) desired[target] = new Target(kind, portal, label); }

        private void EnsureMarker(GameObject target, Target info)
        {
            if (failed.Contains(target)) return;
            try
            {
                var registry = Registry;
            if (!owned.TryGetValue(target, out var marker) || !marker)
            {
                // Another registered marker for this target (from Locater or another mod) takes
                // precedence, and nothing is created.
                if (registry.TryGetValue(target, out var existing) && existing) return;
                // The marker is placed above the target at the configured offset plus 9 units. The
                // method's return value is not used, and the new marker is read back from the
                // registry instead.
                factory.Invoke(locater, new object[] { target.transform.position + Vector3.up * (yOffset.Value + 9f), target, "Extended" });
                // If Locater registers nothing, this throws. The catch block adds the target to
                // failed, so creation is not attempted again every scan.
                if (!registry.TryGetValue(target, out marker) || !marker) throw new InvalidOperationException("Locater did not return an extended marker.");
                owned[target] = marker;
                marker.name = "LocaterFix_" + info.Kind.ToString() + "Marker";
                logger.LogInfo("Extended marker tracked: " + info.Kind.ToString() + ", " + target.name);
            }
            // Writing the marker back keeps it in Locater's collection even after Locater clears
            // or rebuilds that collection between scans.
            registry[target] = marker;
            marker.transform.position = target.transform.position + Vector3.up * (yOffset.Value + 9f);
            var color = info.Portal == null ? colors[info.Kind].Value : ParseColor(info.Portal.ColorHex);
            var indicator = marker.GetComponent<ChargeIndicatorController>();
            if (indicator)
            {
                // All four state colors receive the same value, so the marker keeps one color
                // whatever state the indicator is in.
                indicator.enabled = false;
                indicator.spriteBaseColor = indicator.spriteFlashColor = indicator.spriteChargedColor = indicator.spriteChargingColor = color;
                if (indicator.iconSprites != null)
                    foreach (var renderer in indicator.iconSprites)
                        if (renderer) { renderer.sprite = icons[info.Kind]; renderer.color = color; }
                if (indicator.pingText)
                {
                    // Labels appear only for portals when portal labels are on, and for Void
                    // Fields cells when cell labels are on. For every other kind the text object
                    // is hidden.
                    bool showLabel = (info.Portal != null && portalLabels.Value) || (info.Kind == ExtraMarkerKind.VoidCell && cellLabels.Value);
                    indicator.pingText.gameObject.SetActive(showLabel);
                    if (showLabel)
                    {
                        var text = info.Label;
                        if (info.Portal != null)
                        {
                            text = Language.GetString(info.Portal.NameToken);
                            // When the language table has no entry, it returns an empty string or
                            // the token itself. In that case the English fallback is shown, for
                            // example "Blue portal".
                            if (string.IsNullOrEmpty(text) || text == info.Portal.NameToken) text = info.Portal.Fallback;
                        }
                        indicator.pingText.text = text;
                        indicator.pingText.color = color;
                    }
                }
            }
            // Visibility follows Locater's hidden flag, read again on every scan, so a hide toggle
            // takes effect within one scan.
            marker.SetActive(!(bool)hiddenField.GetValue(locater));
            }
            catch (Exception exception)
            {
                ReportTargetFailure(target, exception);
            }
        }


        private void ReportTargetFailure(GameObject target, Exception exception)
        {
            // HashSet.Add returns false for a target that has already failed, which keeps each
            // target to one log line.
            if (!failed.Add(target)) return;
            logger.LogError("Extended marker failed for " + target.name + ": " + exception);
        }

        private void Remove(GameObject target)
        {
            // The caller must pass a key of owned, otherwise the indexer throws.
            var marker = owned[target]; GameObject? current;
            // The registry entry is removed only while it still points at this marker, so an entry
            // that Locater or another mod has since replaced survives.
            if (locater && Registry.TryGetValue(target, out current) && current == marker) Registry.Remove(target);
            if (marker) UnityEngine.Object.Destroy(marker);
            owned.Remove(target);
        }

        private static Color ParseColor(string hex)
        {
            // Expects at least eight hex digits in RRGGBBAA order, otherwise it throws. For
            // example, "FFD34DFF" gives (255, 211, 77, 255) / 255 = (1, 0.827, 0.302, 1).
            return new Color(Convert.ToByte(hex.Substring(0, 2), 16) / 255f, Convert.ToByte(hex.Substring(2, 2), 16) / 255f, Convert.ToByte(hex.Substring(4, 2), 16) / 255f, Convert.ToByte(hex.Substring(6, 2), 16) / 255f);
        }

        public void Dispose()
        {
            if (disposed) return;
            // BeforeLocaterScan runs before disposed is set, because it returns immediately once
            // disposed is true.
            BeforeLocaterScan(); disposed = true;
            // The sprites and textures created in Bind are destroyed here, after all markers using
            // them have been removed.
            foreach (var sprite in icons.Values) if (sprite) UnityEngine.Object.Destroy(sprite);
            foreach (var texture in textures) if (texture) UnityEngine.Object.Destroy(texture);
        }
    }
}
