/*
 * Adds world markers for pages, several shrine types, the ancient tomb and its Wake event pieces,
 * cleansing pools and special portals, by reaching through reflection into the plugin object held
 * in locater and using its marker factory and registry. A coroutine calls Rescan every half
 * second. Each pass walks the tracked IInteractable instances and lets Discover sort them into a
 * desired set, destroys markers whose targets vanished or no longer qualify, and lets EnsureMarker
 * create or restyle the rest. ExtendedMarkerRules holds the pure decisions: a portal style table
 * matched by context token, and the Wake gate. Markers created here are kept in a private map, so
 * BeforeLocaterScan and Dispose can take them back out of the shared registry.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace IxvoTec.LocaterFix {
    /// <summary>
    /// An instance exists only when all four reflected members were found, so the rest of the class
    /// never checks them for null.
    /// </summary>
    sealed class ExtendedMarkerSupport : IDisposable {
        /// <summary>
        /// Pickups whose definition reports this tier are treated as pages, both on the ground and
        /// among picker options.
        /// </summary>
        const ItemTier PageTier = (ItemTier)12;
        readonly BaseUnityPlugin locater;
        readonly ManualLogSource logger;
        readonly MethodInfo factory;
        readonly FieldInfo registryField;
        readonly FieldInfo hiddenField;
        readonly ConfigEntry<float> yOffset;
        sealed class Target {
            internal ExtraMarkerKind Kind;
            internal PortalStyle Portal;
            internal Target(ExtraMarkerKind kind, PortalStyle portal = null) { Kind = kind; Portal = portal; }
        }

        readonly Dictionary<ExtraMarkerKind, ConfigEntry<bool>> enabled = new Dictionary<ExtraMarkerKind, ConfigEntry<bool>>();
        readonly Dictionary<ExtraMarkerKind, ConfigEntry<Color>> colors = new Dictionary<ExtraMarkerKind, ConfigEntry<Color>>();
        readonly Dictionary<ExtraMarkerKind, Sprite> icons = new Dictionary<ExtraMarkerKind, Sprite>();
        /// <summary>
        /// Each Bind call adds one sprite and its texture; Dispose destroys both collections.
        /// </summary>
        readonly List<Texture2D> textures = new List<Texture2D>();
        /// <summary>
        /// Maps each target object to the marker this class created for it; only markers listed
        /// here are ever destroyed or unregistered by Remove.
        /// </summary>
        readonly Dictionary<GameObject, GameObject> owned = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Rebuilt from scratch on every Rescan; when Add is called twice for one GameObject, the
        /// last call wins.
        /// </summary>
        readonly Dictionary<GameObject, Target> desired = new Dictionary<GameObject, Target>();
        /// <summary>
        /// Reused buffer that lets Rescan remove entries from owned without changing the dictionary
        /// while enumerating it.
        /// </summary>
        readonly List<GameObject> stale = new List<GameObject>();
        readonly ConfigEntry<bool> portalLabels;
        /// <summary>
        /// Targets that threw once are skipped by EnsureMarker until the object is destroyed, so
        /// one broken object logs one error instead of one per scan.
        /// </summary>
        readonly HashSet<GameObject> failed = new HashSet<GameObject>();
        bool disposed;
        /// <summary>
        /// Set on the first scan-wide exception so that later ones are swallowed without logging.
        /// </summary>
        bool reportedScanError;

        /// <summary>
        /// Resolves the plugin's factory method, registry, hidden flag and Y-offset config entry by
        /// name, and throws before binding any config if one is missing. The offset is kept as the
        /// ConfigEntry object, so later changes to its Value are still seen.
        /// </summary>
        internal ExtendedMarkerSupport(BaseUnityPlugin original, ConfigFile config, ManualLogSource log) {
            locater = original;
            logger = log;
            Type type = original.GetType();
            factory = AccessTools.DeclaredMethod(type, "CreateChestIndicator");
            registryField = AccessTools.DeclaredField(type, "shrineIndicators");
            hiddenField = AccessTools.DeclaredField(type, "markersHidden");
            FieldInfo offsetField = AccessTools.DeclaredField(type, "markerYOffset");
            yOffset = offsetField == null ? null : offsetField.GetValue(original) as ConfigEntry<float>;
            if (factory == null || registryField == null || hiddenField == null || yOffset == null) {
                throw new MissingMemberException("Locater extended-marker integration is unavailable.");
            }

            // Each kind gets its own config section with an enable switch and, except for portals,
            // a color; the last argument is the default color as RRGGBBAA hex.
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
            // Only affects portal markers; EnsureMarker hides the text of every other kind
            // regardless of this setting.
            portalLabels = config.Bind("Special portals", "Show type labels", true, "在特殊传送门图标旁显示本地化类型文字。Display localized type labels beside special portal icons.");
        }

        /// <summary>
        /// The Portal kind gets no color entry because portal markers take their color from the
        /// matched PortalStyle. Discover only adds Portal together with a style, and EnsureMarker
        /// reads colors only when there is no style.
        /// </summary>
        void Bind(ConfigFile config, ExtraMarkerKind kind, string section, string key, string description, string color) {
            enabled[kind] = config.Bind(section, key, true, description);
            if (kind != ExtraMarkerKind.Portal) {
                colors[kind] = config.Bind(section, "Marker color", ParseColor(color), "标记颜色 / Marker color");
            }
            Texture2D texture;
            icons[kind] = ExtendedMarkerIcons.Create(kind, out texture);
            textures.Add(texture);
        }
        /// <summary>
        /// Read through reflection on every access, so a registry dictionary replaced by the plugin
        /// is picked up on the next use.
        /// </summary>
        Dictionary<GameObject, GameObject> Registry { get { return (Dictionary<GameObject, GameObject>)registryField.GetValue(locater); } }
        /// <summary>
        /// Rescans at once and then every 0.5 seconds, reusing one WaitForSeconds; the loop ends at
        /// the first check after Dispose sets disposed.
        /// </summary>
        internal IEnumerator Monitor() {
            WaitForSeconds delay = new WaitForSeconds(0.5f);
            while (!disposed) {
                Rescan();
                yield return delay;
            }
        }

        /// <summary>
        /// Removes every owned marker, copying the keys first because Remove changes owned. A
        /// target is unregistered only if the registry still maps it to this class's marker, so an
        /// entry the plugin wrote in the meantime is left alone.
        /// </summary>
        internal void BeforeLocaterScan() {
            if (disposed || !locater) return;
            foreach (GameObject target in new List<GameObject>(owned.Keys)) Remove(target);
        }

        /// <summary>
        /// One pass clears desired, sorts the live interactables, drops stale markers, then creates
        /// or refreshes markers for everything desired. Without a Run instance desired stays empty,
        /// so the stale step removes every owned marker.
        /// </summary>
        internal void Rescan() {
            if (disposed || !locater) return;
            try {
            desired.Clear();
            if (Run.instance) {
                LocalUser user = LocalUserManager.GetFirstLocalUser();
                // The interactor is null when there is no local user or body; the page and
                // Hallowing checks then add nothing, while portals can still be added.
                Interactor interactor = user != null && user.cachedBody ? user.cachedBody.GetComponent<Interactor>() : null;
            WakeController wake = WakeController.instance;
            // True only if a WakeController exists and its mission is InProgress; this gates peace
            // flowers, defense targets and the stop dagger.
            bool wakeActive = ExtendedMarkerRules.ShowWakeSupport(wake, wake && wake.missionStatus == WakeController.MissionStatus.InProgress);
                foreach (IInteractable interaction in InterfaceInstanceTracker<IInteractable>.GetInstancesList()) {
                    Component component = interaction as Component;
                    // Skips destroyed components, inactive GameObjects and disabled behaviours; a
                    // component that is not a Behaviour passes on the active check alone.
                    if (!component || !component.gameObject.activeInHierarchy) continue;
                    Behaviour behaviour = interaction as Behaviour;
                    if (behaviour && !behaviour.isActiveAndEnabled) continue;
                    // Per-target errors go to the failed set, so one bad object does not abort the
                    // rest of the pass.
                    try {
                    Discover(component, interaction, interactor, wakeActive);
                    } catch (Exception error) {
                        ReportTargetFailure(component.gameObject, error);
                    }
                }
                // Peace flowers come from HelpWakeController's own instance list. Because they are
                // added after the loop, they replace any kind chosen earlier for the same
                // GameObject.
                if (wakeActive && enabled[ExtraMarkerKind.PeaceFlower].Value) {
                    foreach (HelpWakeController helper in HelpWakeController.instancesList) {
                        if (helper && helper.isActiveAndEnabled) Add(helper.gameObject, ExtraMarkerKind.PeaceFlower);
                    }
                }
            }
            stale.Clear();
            // A marker is stale when its target or the marker itself was destroyed, or the target
            // is missing from desired; a destroyed marker whose target is still desired is
            // recreated below.
            foreach (KeyValuePair<GameObject, GameObject> pair in owned) {
                if (!pair.Key || !pair.Value || !desired.ContainsKey(pair.Key)) stale.Add(pair.Key);
            }
            foreach (GameObject target in stale) Remove(target);
            // Prunes destroyed targets so the failed set does not grow without bound.
            failed.RemoveWhere(target => !target);
            // Runs after the removals, so a target whose marker was destroyed gets a new one in
            // the same pass.
            foreach (KeyValuePair<GameObject, Target> item in desired) EnsureMarker(item.Key, item.Value);
            } catch (Exception error) {
                if (!reportedScanError) { reportedScanError = true; logger.LogError("Extended marker scan failed (further scan errors suppressed): " + error); }
            }
        }
        /// <summary>
        /// Sorts one interactable into at most one kind by testing component types in a fixed
        /// order, returning after the first matching type even when nothing is added. For example,
        /// an unavailable PurchaseInteraction returns at once and is never tested as a portal.
        /// </summary>
        void Discover(Component component, IInteractable interaction, Interactor interactor, bool wakeActive) {
            GameObject gameObject = component.gameObject;
            PurchaseInteraction shrine = component as PurchaseInteraction;
            if (shrine) {
                if (!shrine.available) return;
                // Shrine kinds are chosen by a component on the same GameObject; a purchase
                // interaction with none of them is marked only when its display token is the gold
                // shores one.
                if (gameObject.GetComponent<ShrineCompulsionBehaviour>()) Add(gameObject, ExtraMarkerKind.Compulsion);
                else if (gameObject.GetComponent<ShrineDreadBehavior>()) Add(gameObject, ExtraMarkerKind.Dread);
                else if (gameObject.GetComponent<ShrineDeathBehavior>()) Add(gameObject, ExtraMarkerKind.Death);
                else if (gameObject.GetComponent<ShrineCatastropheBehavior>()) Add(gameObject, ExtraMarkerKind.Catastrophe);
                else if (shrine.displayNameToken == "SHRINE_GOLDSHORES_NAME") Add(gameObject, ExtraMarkerKind.GoldAltar);
                return;
            }

            GenericPickupController pickup = component as GenericPickupController;
            if (pickup) {
                PickupDef def = PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex);
                // Ground pages need a local interactor and must not report Disabled to it.
                if (def != null && def.itemTier == PageTier && interactor &&
                    interaction.GetInteractability(interactor) != Interactability.Disabled) Add(gameObject, ExtraMarkerKind.Page);
                return;
            }

            PickupPickerController picker = component as PickupPickerController;
            if (picker) {
                if (!picker.available) return;
                // A picker counts as a page if it has CursedBookDramaticPickup, or else if any
                // available option resolves to the page tier; the loop stops at the first such
                // option.
                bool page = gameObject.GetComponent<CursedBookDramaticPickup>() != null;
                if (!page && picker.options != null) {
                    foreach (PickupPickerController.Option option in picker.options) {
                        PickupDef def = PickupCatalog.GetPickupDef(option.pickup.pickupIndex);
                        if (option.available && def != null && def.itemTier == PageTier) { page = true; break; }
                    }
                }
                if (page) Add(gameObject, ExtraMarkerKind.Page);
                return;
            }

            WakeController tomb = component as WakeController;
            if (tomb) {
                // Marked only while the tomb's mission is still Available and it reports Available
                // to the interactor.
                if (tomb.missionStatus == WakeController.MissionStatus.Available &&
                    tomb.GetInteractability(interactor) == Interactability.Available)
                    Add(gameObject, ExtraMarkerKind.AncientTomb);
                return;
            }

            if (component is ShrineCleanseBehavior) { Add(gameObject, ExtraMarkerKind.CleansingPool); return; }
            if (component is GrantHexesController || component is DrainItemsAndDropMultiChoicePotentialController) {
                // Accept or reroll is decided by the controller type; both need a
                // HallowingShrineSplitNode on the same GameObject and a non-Disabled interactor.
                if (gameObject.GetComponent<HallowingShrineSplitNode>() && interactor &&
                    interaction.GetInteractability(interactor) != Interactability.Disabled)
                    Add(gameObject, component is GrantHexesController ? ExtraMarkerKind.ConceptAccept : ExtraMarkerKind.ConceptReroll);
                return;
            }
            if (component is WakeDonationController) {
                if (wakeActive) {
                    // wakeActive already implies that WakeController.instance exists; only
                    // sacrifice data that is both valid and alive is marked.
                    WakeController.LocalSacrificeData data = WakeController.instance.GetInstanceDataFromGameObject(gameObject);
                    if (data.isValid && data.isAlive) Add(gameObject, ExtraMarkerKind.WakeTarget);
                }
                return;
            }
            if (component is WakeStop) { if (wakeActive) Add(gameObject, ExtraMarkerKind.WakeStop); return; }

            GenericInteraction generic = component as GenericInteraction;
            // Only generic interactions not disabled at component level are tested. The exit
            // controller is looked for on the object, then its parents, then its children, then
            // among persistent event targets.
            if (generic && generic.interactability != Interactability.Disabled) {
                SceneExitController exit = gameObject.GetComponent<SceneExitController>();
                if (!exit) exit = gameObject.GetComponentInParent<SceneExitController>();
                if (!exit) exit = gameObject.GetComponentInChildren<SceneExitController>();
                if (!exit && generic.onActivation != null) {
                    // Some portal packages wire the exit through UnityEvent, not GenericInteraction.sceneExitController.
                    // This reflects the configured targets only; no component reference is stored or invoked.
                    for (int i = 0; i < generic.onActivation.GetPersistentEventCount(); i++) {
                        exit = generic.onActivation.GetPersistentTarget(i) as SceneExitController;
                        if (exit) break;
                    }
                }
                // The exit and teleporter arguments become bools through Unity's object test; a
                // teleporter anywhere in the parents or children rules the object out.
                PortalStyle portal = ExtendedMarkerRules.Portal(
                    generic.contextToken,
                    exit,
                    gameObject.GetComponentInParent<TeleporterInteraction>() || gameObject.GetComponentInChildren<TeleporterInteraction>());
                // Unlike pages, portals are added when there is no interactor; when there is one,
                // they must not report Disabled to it.
                if (portal != null && (!interactor || interaction.GetInteractability(interactor) != Interactability.Disabled))
                    Add(gameObject, ExtraMarkerKind.Portal, portal);
            }
        }

        /// <summary>
        /// Drops disabled kinds here so Discover need not read the config; a later Add for the same
        /// target replaces the earlier entry.
        /// </summary>
        void Add(GameObject target, ExtraMarkerKind kind, PortalStyle portal = null) {
            if (enabled[kind].Value) desired[target] = new Target(kind, portal);
        }

        /// <summary>
        /// Creates the marker the first time a target is seen, then on every pass reasserts its
        /// registry entry, position, colors, icon, label and visibility.
        /// </summary>
        void EnsureMarker(GameObject target, Target info) {
            if (failed.Contains(target)) return;
            try {
            GameObject marker;
            Dictionary<GameObject, GameObject> registry = Registry;
            if (!owned.TryGetValue(target, out marker) || !marker) {
                // If the plugin already has a live marker for this target, nothing is created and
                // that marker is not taken over.
                if (registry.TryGetValue(target, out marker) && marker) return;
                // The factory is expected to store its new marker in the registry under the
                // target; it is read back from there, and a missing result counts as a failure for
                // this target. The position is the target plus the configured offset plus 9 units
                // up.
                factory.Invoke(locater, new object[] { target.transform.position + Vector3.up * (yOffset.Value + 9f), target, "Extended" });
                if (!registry.TryGetValue(target, out marker) || !marker) throw new InvalidOperationException("Locater did not return an extended marker.");
                owned[target] = marker;
                marker.name = "LocaterFix_" + info.Kind + "Marker";
                logger.LogInfo("Extended marker tracked: " + info.Kind + ", " + target.name);
            }
            // Written on every pass, so the registry points back at this class's marker even if
            // the entry was removed or replaced.
            registry[target] = marker;
            marker.transform.position = target.transform.position + Vector3.up * (yOffset.Value + 9f);
            // Portal markers use the style's fixed hex color; every other kind uses its configured
            // color.
            Color color = info.Portal == null ? colors[info.Kind].Value : ParseColor(info.Portal.ColorHex);
            ChargeIndicatorController indicator = marker.GetComponent<ChargeIndicatorController>();
            if (indicator) {
                // Disabling the component stops Unity from calling its update methods; all four of
                // its color states then get one color.
                indicator.enabled = false;
                indicator.spriteBaseColor = indicator.spriteFlashColor = indicator.spriteChargedColor = indicator.spriteChargingColor = color;
                if (indicator.iconSprites != null) {
                    foreach (SpriteRenderer renderer in indicator.iconSprites) if (renderer) { renderer.sprite = icons[info.Kind]; renderer.color = color; }
                }
                if (indicator.pingText) {
                    // Text shows only for portals with labels enabled. The localized name is used
                    // unless the lookup returns empty or the token itself, in which case the
                    // English fallback is shown.
                    bool labelled = info.Portal != null && portalLabels.Value;
                    indicator.pingText.gameObject.SetActive(labelled);
                    if (labelled) {
                        string portal = Language.GetString(info.Portal.NameToken);
                        if (string.IsNullOrEmpty(portal) || portal == info.Portal.NameToken) portal = info.Portal.Fallback;
                        indicator.pingText.text = portal; indicator.pingText.color = color;
                    }
                }
            }
            // Visibility follows the plugin's hidden flag, which is re-read on every pass.
            marker.SetActive(!(bool)hiddenField.GetValue(locater));
            } catch (Exception error) { ReportTargetFailure(target, error); }
        }

        /// <summary>
        /// HashSet.Add returns false for a target already recorded, so each failing target is
        /// logged once.
        /// </summary>
        void ReportTargetFailure(GameObject target, Exception exception) {
            if (failed.Add(target)) logger.LogError("Extended marker failed for " + target.name + ": " + exception);
        }

        /// <summary>
        /// Called only with keys of owned. The registry entry is removed only while the plugin
        /// object is alive and the entry still maps to this marker; the marker itself is destroyed
        /// either way if it still exists.
        /// </summary>
        void Remove(GameObject target) {
            GameObject marker = owned[target];
            GameObject current;
            if (locater && Registry.TryGetValue(target, out current) && current == marker) Registry.Remove(target);
            if (marker) UnityEngine.Object.Destroy(marker);
            owned.Remove(target);
        }

        /// <summary>
        /// Reads four hex byte pairs as red, green, blue and alpha, dividing each by 255. Example:
        /// "CC88FFFF" gives 204, 136, 255 and 255, about 0.80, 0.53, 1 and 1. Shorter or non-hex
        /// input makes Substring or Convert throw.
        /// </summary>
        static Color ParseColor(string hex) {
            return new Color(Convert.ToByte(hex.Substring(0, 2), 16) / 255f, Convert.ToByte(hex.Substring(2, 2), 16) / 255f,
                Convert.ToByte(hex.Substring(4, 2), 16) / 255f, Convert.ToByte(hex.Substring(6, 2), 16) / 255f);
        }

        /// <summary>
        /// BeforeLocaterScan runs before disposed is set because it returns early once disposed is
        /// true. Markers are removed first, then the sprites and textures from Bind are destroyed;
        /// a second call does nothing.
        /// </summary>
        public void Dispose() {
            if (disposed) return;
            BeforeLocaterScan();
            disposed = true;
            foreach (Sprite sprite in icons.Values) if (sprite) UnityEngine.Object.Destroy(sprite);
            foreach (Texture2D texture in textures) if (texture) UnityEngine.Object.Destroy(texture);
        }
    }

    /// <summary>
    /// Immutable description of one portal type: the context token it is matched by, the name token
    /// and English fallback for its label, and its color as RRGGBBAA hex.
    /// </summary>
    sealed class PortalStyle {
        internal readonly string ContextToken;
        internal readonly string NameToken;
        internal readonly string Fallback;
        internal readonly string ColorHex;
        internal PortalStyle(string context, string name, string fallback, string color) {
            ContextToken = context; NameToken = name; Fallback = fallback; ColorHex = color;
        }
    }

    static class ExtendedMarkerRules {
        /// <summary>
        /// Searched in array order against a generic interaction's context token, and the first
        /// equal entry wins. Some entries share a name token and color and differ only in context
        /// token and fallback text.
        /// </summary>
        internal static readonly PortalStyle[] Portals = new PortalStyle[] {
            new PortalStyle("PORTAL_SHOP_CONTEXT", "PORTAL_SHOP_NAME", "Blue portal", "60BFFFFF"),
            new PortalStyle("PORTAL_GOLDSHORES_CONTEXT", "PORTAL_GOLDSHORES_NAME", "Gold portal", "FFD34DFF"),
            new PortalStyle("PORTAL_COLOSSUS_CONTEXT", "PORTAL_COLOSSUS_NAME", "Green portal", "70E070FF"),
            new PortalStyle("PORTAL_MYSTERYSPACE_CONTEXT", "PORTAL_MYSTERYSPACE_NAME", "Celestial portal", "9CFFFFFF"),
            new PortalStyle("PORTAL_ARENA_CONTEXT", "PORTAL_ARENA_NAME", "Null portal", "B58AFFFF"),
            new PortalStyle("PORTAL_ARTIFACTWORLD_CONTEXT", "PORTAL_ARTIFACTWORLD_NAME", "Artifact portal", "FFD0A0FF"),
            new PortalStyle("PORTAL_VOID_CONTEXT", "PORTAL_VOID_NAME", "Void portal", "F080FFFF"),
            new PortalStyle("PORTAL_DEEPVOID_CONTEXT", "PORTAL_DEEPVOID_NAME", "Deep void portal", "CC55FFFF"),
            new PortalStyle("PORTAL_VOIDOUTRO_CONTEXT", "PORTAL_VOIDOUTRO_NAME", "Exit portal", "E0C0FFFF"),
            new PortalStyle("PORTAL_TRIAL_ENTRY_CONTEXT", "PORTAL_TRIAL_NAME", "Soul portal", "70FFD0FF"),
            new PortalStyle("PORTAL_TRIAL_EXIT_CONTEXT", "PORTAL_TRIAL_NAME", "Soul portal exit", "70FFD0FF"),
            new PortalStyle("PORTAL_CHAMP_RUSH_CONTEXT", "PORTAL_CHAMP_RUSH_NAME", "Ritual portal", "FFAA55FF"),
            new PortalStyle("PORTAL_CHAMP_RUSH_EXIT_CONTEXT", "PORTAL_CHAMP_RUSH_EXIT_NAME", "Mortal portal", "DDEEFFFF"),
            new PortalStyle("PORTAL_ULTIMA_CONTEXT", "PORTAL_ULTIMA_NAME", "Memory veil", "D0A0FFFF"),
            new PortalStyle("ACCESSCODES_PORTAL_CONTEXT", "ACCESSCODES_PORTAL_CONTEXT", "Encrypted portal", "55E0D0FF"),
            new PortalStyle("PORTAL_SOLUSSHOP_CONTEXT", "PORTAL_SOLUSSHOP_NAME", "Virtual portal", "55DDFFFF"),
            new PortalStyle("PORTAL_SOLUTIONALHAUNT_CONTEXT", "PORTAL_SOLUTIONALHAUNT_NAME", "Solution portal", "80FFB0FF"),
            new PortalStyle("PORTAL_EYEPORTAL_CONTEXT", "PORTAL_EYEPORTAL_NAME", "Mainline portal", "FF8888FF"),
            new PortalStyle("PORTAL_SOLUSWEB_CONTEXT", "PORTAL_SOLUSWEB_NAME", "Decrypted portal", "66FFCCFF"),
            new PortalStyle("PORTAL_INFINITETOWER_CONTEXT", "PORTAL_INFINITETOWER_NAME", "Infinite portal", "E8AAFFFF")
        };

        /// <summary>
        /// Returns null unless there is an exit, no teleporter and a non-empty token. Otherwise it
        /// returns the first style whose context token matches exactly, case included, or null when
        /// none does.
        /// </summary>
        internal static PortalStyle Portal(string token, bool hasExit, bool isTeleporter) {
            if (!hasExit || isTeleporter || string.IsNullOrEmpty(token)) return null;
            foreach (PortalStyle portal in Portals) if (string.Equals(portal.ContextToken, token, StringComparison.Ordinal)) return portal;
            return null;
        }

        /// <summary>
        /// True only when both arguments are true.
        /// </summary>
        internal static bool ShowWakeSupport(bool hasWake, bool inProgress) { return hasWake && inProgress; }
    }
}
