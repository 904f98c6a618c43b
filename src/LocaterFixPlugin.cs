/*
 * Adds behaviour to the Locater plugin at runtime. Awake checks that Locater is loaded and that
 * its assembly matches an expected version and SHA-256 hash. It then uses Harmony to add a prefix
 * that puts static indicators into a fixed display state, to remove Locater's scene-population
 * postfix, to gate teleporter indicators, and to wrap Locater's marker scan with hooks. Three
 * marker helpers share Locater's instance, the config file and the logger; each is refreshed by
 * its own coroutine and by the static scan hooks, which reach them through the static instance
 * field. DroneMarkerSupport asks Locater to create markers for unrepaired drone purchases and
 * removes only the markers it owns. A setup failure rolls back patches and helpers, and OnDestroy
 * performs the same teardown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace IxvoTec.LocaterFix
{
    /// <summary>
    /// The hard dependency makes BepInEx load Locater first, so its entry and Instance can already
    /// be in Chainloader.PluginInfos when Awake runs.
    /// </summary>
    [BepInPlugin("ixvotec.locaterfix", "Locater Fix", "1.3.0")]
    [BepInDependency("com.Hyru.Locater", BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("Risk of Rain 2.exe")]
    public sealed class LocaterFixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Compared against the hash built in Awake, which is uppercase hex with no separators.
        /// </summary>
        private const string OriginalSha256 = "795383F173ADC9B9AC50ACE3B426993105EF362FD3578E9A0A2BEF3896D24599";
        private Harmony harmony;
        /// <summary>
        /// Static because the Harmony patch methods below are static and need the live helpers; it
        /// is cleared when setup fails or this plugin is destroyed.
        /// </summary>
        private static LocaterFixPlugin instance;
        /// <summary>
        /// Each helper is created only after every check and the first two patch steps succeed, so
        /// a null field means setup stopped before that point.
        /// </summary>
        private DroneMarkerSupport droneMarkers;
        private SceneMarkerSupport sceneMarkers;
        private ExtendedMarkerSupport extendedMarkers;

        private void Awake()
        {
            try
            {
                PluginInfo locaterInfo;
                // A missing entry or a null Instance means Locater is absent or did not load, and
                // the catch below turns this into a logged error with nothing patched.
                if (!Chainloader.PluginInfos.TryGetValue("com.Hyru.Locater", out locaterInfo) || locaterInfo.Instance == null)
                {
                    throw new InvalidOperationException("Original Locater must be installed and enabled.");
                }

                Type locaterType = locaterInfo.Instance.GetType();
                // If Locater's type already declares this method, the plugin only warns and stops,
                // without patching anything.
                if (AccessTools.DeclaredMethod(locaterType, "PrepareStaticMarkerLocalFix") != null)
                {
                    Logger.LogWarning("Locater already contains the private local-fix1 binary repair. No runtime patch applied. Restore official Locater 1.3.5 when using this public plugin.");
                    return;
                }

                string hash;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    // Hashes the DLL file on disk; BitConverter yields "AB-CD-..." and removing
                    // the dashes gives the same form as OriginalSha256.
                    hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(locaterType.Assembly.Location))).Replace("-", "");
                }
                // Both the version and the hash must match. On a mismatch it returns instead of
                // throwing, so the catch never runs and nothing has been patched yet.
                if (locaterInfo.Metadata.Version != new Version(1, 3, 5) || hash != OriginalSha256)
                {
                    Logger.LogError("Unsupported Locater binary (" + locaterInfo.Metadata.Version + ", SHA256 " + hash + "). This release only supports the official Hyru-Locater-1.3.5 package. Nothing was patched.");
                    return;
                }

                // Every target is resolved before any patch is applied, so a missing member aborts
                // with no partial patching.
                var removeEdges = AccessTools.DeclaredMethod(locaterType, "RemoveEdgeComponents", new[] { typeof(GameObject) });
                var testSpawn = AccessTools.DeclaredMethod(locaterType, "OnPopulateScenePostfix", new[] { typeof(SceneDirector) });
                var populate = AccessTools.DeclaredMethod(typeof(SceneDirector), "PopulateScene");
                var prefix = AccessTools.DeclaredMethod(typeof(LocaterFixPlugin), nameof(PrepareStaticMarker));
                var scan = AccessTools.DeclaredMethod(locaterType, "ScanAndCreateMarkers");
                var teleporter = AccessTools.DeclaredMethod(locaterType, "CreateTeleporterIndicator");
                if (removeEdges == null || testSpawn == null || populate == null || prefix == null || scan == null || teleporter == null)
                {
                    throw new MissingMethodException("Locater marker or scene methods could not be located.");
                }

                // GetPatchInfo returns null for an unpatched method; setup continues only if
                // Locater's own postfix is among PopulateScene's postfixes.
                var info = Harmony.GetPatchInfo(populate);
                if (info == null || !info.Postfixes.Any(p => p.PatchMethod == testSpawn))
                {
                    throw new InvalidOperationException("Locater's expected test-spawn postfix was not registered. Refusing an unexpected setup.");
                }

                harmony = new Harmony("ixvotec.locaterfix");
                // A void prefix, so RemoveEdgeComponents still runs after PrepareStaticMarker has
                // prepared the indicator.
                harmony.Patch(removeEdges, prefix: new HarmonyMethod(prefix));
                // Removes only Locater's test-spawn postfix from PopulateScene; the check below
                // confirms that it is gone before anything else is built.
                harmony.Unpatch(populate, testSpawn);
                info = Harmony.GetPatchInfo(populate);
                if (info != null && info.Postfixes.Any(p => p.PatchMethod == testSpawn))
                {
                    throw new InvalidOperationException("Locater's test-spawn postfix could not be removed.");
                }
                // A helper constructor that throws lands in the catch, which unpatches the two
                // changes already applied.
                droneMarkers = new DroneMarkerSupport(locaterInfo.Instance, Config, Logger);
                sceneMarkers = new SceneMarkerSupport(locaterInfo.Instance, Config, Logger);
                extendedMarkers = new ExtendedMarkerSupport(locaterInfo.Instance, Config, Logger);
                // Set before the teleporter and scan patches are installed, so those hooks find
                // the helpers from their first call.
                instance = this;
                harmony.Patch(
                    teleporter,
                    prefix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(LocaterFixPlugin), nameof(ValidateTeleporterMarker))));
                harmony.Patch(
                    scan,
                    prefix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(LocaterFixPlugin), nameof(BeforeLocaterScan))),
                    postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(LocaterFixPlugin), nameof(AfterLocaterScan))));
                // The coroutines run on this component, so StopAllCoroutines in OnDestroy ends
                // them; the drone loop also exits once its helper is disposed.
                StartCoroutine(droneMarkers.Monitor());
                StartCoroutine(sceneMarkers.Monitor());
                StartCoroutine(extendedMarkers.Monitor());
                Logger.LogInfo("Locater Fix 1.3.0 enabled for official Locater 1.3.5: pages, ancient tombs, DLC shrines, gold altars, cleansing pools, special portals and Wake support, retaining gong/drone/teleporter fixes.");
            }
            catch (Exception ex)
            {
                // Rollback: failure can happen at any step, so each resource is checked and
                // released only if it was created.
                if (harmony != null)
                {
                    harmony.UnpatchSelf();
                }
                if (droneMarkers != null)
                {
                    droneMarkers.Dispose();
                }
                if (sceneMarkers != null)
                {
                    sceneMarkers.Dispose();
                }
                if (extendedMarkers != null)
                {
                    extendedMarkers.Dispose();
                }
                instance = null;
                Logger.LogError("Locater Fix did not initialize: " + ex);
            }
        }

        /// <summary>
        /// Prefix on Locater's ScanAndCreateMarkers; the extended helper is notified before the
        /// scene helper.
        /// </summary>
        private static void BeforeLocaterScan()
        {
            if (instance != null && instance.extendedMarkers != null)
            {
                instance.extendedMarkers.BeforeLocaterScan();
            }
            if (instance != null && instance.sceneMarkers != null)
            {
                instance.sceneMarkers.BeforeLocaterScan();
            }
        }

        /// <summary>
        /// Postfix, run once Locater's scan has returned, so each helper can match its markers
        /// against what the scan left in place.
        /// </summary>
        private static void AfterLocaterScan()
        {
            if (instance != null && instance.sceneMarkers != null)
            {
                instance.sceneMarkers.Rescan();
            }
            if (instance != null && instance.droneMarkers != null)
            {
                instance.droneMarkers.Rescan();
            }
            if (instance != null && instance.extendedMarkers != null)
            {
                instance.extendedMarkers.Rescan();
            }
        }

        /// <summary>
        /// Prefix on CreateTeleporterIndicator: returning false makes Harmony skip Locater's
        /// method, so no marker is made. A non-teleporter is rejected first. A real teleporter is
        /// then shown only if the scene helper allows it, and it stays hidden while instance is
        /// null.
        /// </summary>
        private static bool ValidateTeleporterMarker(GameObject shrine)
        {
            if (!SceneMarkerSupport.IsRealTeleporter(shrine))
            {
                if (instance != null && shrine)
                {
                    instance.Logger.LogInfo("Rejected name-matched teleporter model: " + shrine.name + "; real TeleporterInteraction component absent or ritual-gong hierarchy detected.");
                }
                return false;
            }
            bool visible = instance != null && instance.sceneMarkers != null && instance.sceneMarkers.ShouldShowTeleporter();
            if (!visible && instance != null)
            {
                instance.Logger.LogInfo("Locater teleporter marker suppressed by visibility/duplicate-indicator settings.");
            }
            return visible;
        }

        /// <summary>
        /// Coroutines stop first so no rescan runs during teardown. The helpers then remove their
        /// markers before the patches are lifted, and instance is cleared only if it still points
        /// here.
        /// </summary>
        private void OnDestroy()
        {
            StopAllCoroutines();
            if (droneMarkers != null)
            {
                droneMarkers.Dispose();
            }
            if (sceneMarkers != null)
            {
                sceneMarkers.Dispose();
            }
            if (extendedMarkers != null)
            {
                extendedMarkers.Dispose();
            }
            if (harmony != null)
            {
                harmony.UnpatchSelf();
            }
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>
        /// Prefix on RemoveEdgeComponents. It disables the ChargeIndicatorController, resets each
        /// icon sprite to spriteBaseColor and hides the charging and ping texts. A missing
        /// indicator or controller makes it return early, and the patched method still runs either
        /// way.
        /// </summary>
        private static void PrepareStaticMarker(GameObject indicator)
        {
            if (!indicator)
            {
                return;
            }
            ChargeIndicatorController controller = indicator.GetComponent<ChargeIndicatorController>();
            if (!controller)
            {
                return;
            }

            controller.enabled = false;
            SpriteRenderer[] sprites = controller.iconSprites;
            if (sprites != null)
            {
                foreach (SpriteRenderer renderer in sprites)
                {
                    if (renderer)
                    {
                        renderer.color = controller.spriteBaseColor;
                    }
                }
            }
            if (controller.chargingText)
            {
                controller.chargingText.gameObject.SetActive(false);
            }
            if (controller.pingText)
            {
                controller.pingText.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Keeps drone-repair markers inside Locater's own indicator dictionary, so Locater's hide flag
    /// and its marker handling see them.
    /// </summary>
    internal sealed class DroneMarkerSupport : IDisposable
    {
        private readonly BaseUnityPlugin locater;
        /// <summary>
        /// Maps each target drone purchase to the marker this class made for it; only these markers
        /// are ever destroyed here.
        /// </summary>
        private readonly Dictionary<GameObject, GameObject> owned = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Targets whose marker creation threw are kept here and not retried while they exist.
        /// </summary>
        private readonly HashSet<GameObject> failed = new HashSet<GameObject>();
        /// <summary>
        /// A scratch list that collects the keys to drop, because owned cannot be changed while it
        /// is being enumerated.
        /// </summary>
        private readonly List<GameObject> stale = new List<GameObject>();
        private readonly ManualLogSource logger;
        private readonly MethodInfo createMarker;
        private readonly FieldInfo registryField;
        private readonly FieldInfo hiddenField;
        /// <summary>
        /// Locater's own offset setting, read by reflection, so changing it in Locater moves newly
        /// created drone markers.
        /// </summary>
        private readonly ConfigEntry<float> yOffset;
        private readonly ConfigEntry<bool> enabled;
        private readonly ConfigEntry<Color> color;
        private Texture2D iconTexture;
        private Sprite icon;
        private bool disposed;
        /// <summary>
        /// Never reset, so only the first scan-level exception of this helper is logged.
        /// </summary>
        private bool reportedFailure;

        internal DroneMarkerSupport(BaseUnityPlugin original, ConfigFile config, ManualLogSource log)
        {
            locater = original;
            logger = log;
            Type locaterType = original.GetType();
            createMarker = AccessTools.DeclaredMethod(locaterType, "CreateChestIndicator", new[] { typeof(Vector3), typeof(GameObject), typeof(string) });
            registryField = AccessTools.DeclaredField(locaterType, "shrineIndicators");
            hiddenField = AccessTools.DeclaredField(locaterType, "markersHidden");
            FieldInfo offsetField = AccessTools.DeclaredField(locaterType, "markerYOffset");
            // Any missing member throws, which Awake's catch turns into a full rollback.
            if (createMarker == null || registryField == null || hiddenField == null || offsetField == null)
            {
                throw new MissingMemberException("Locater drone-marker integration points are unavailable.");
            }
            yOffset = (ConfigEntry<float>)offsetField.GetValue(original);
            if (yOffset == null || Registry == null)
            {
                throw new InvalidOperationException("Locater marker configuration is unavailable.");
            }
            enabled = config.Bind("Drone markers", "Show unrepaired drones", true,
                "标记尚未修理的无人机购买点；修理后移除。Show unrepaired drone purchase points; remove markers after repair.");
            color = config.Bind("Drone markers", "Marker color", new Color(0.25f, 0.9f, 1f, 1f),
                "无人机标记颜色。Color of unrepaired drone markers.");
            icon = CreateIcon();
        }

        /// <summary>
        /// Re-read through reflection on every access, so it always follows whatever dictionary
        /// Locater's field holds at that moment.
        /// </summary>
        private Dictionary<GameObject, GameObject> Registry
        {
            get { return (Dictionary<GameObject, GameObject>)registryField.GetValue(locater); }
        }

        internal IEnumerator Monitor()
        {
            // One WaitForSeconds object is reused, so the loop rescans about twice a second until
            // Dispose sets disposed.
            WaitForSeconds delay = new WaitForSeconds(0.5f);
            while (!disposed)
            {
                Rescan();
                yield return delay;
            }
        }

        /// <summary>
        /// Runs in two phases: it first drops owned markers that no longer apply, then adds or
        /// refreshes markers for current drone purchases.
        /// </summary>
        internal void Rescan()
        {
            if (disposed || !locater)
            {
                return;
            }
            try
            {
                    Dictionary<GameObject, GameObject> registry = Registry;
                    stale.Clear();
                    foreach (KeyValuePair<GameObject, GameObject> entry in owned)
                    {
                        PurchaseInteraction purchase = entry.Key ? entry.Key.GetComponent<PurchaseInteraction>() : null;
                        // A marker is stale when the feature is off, no stage exists, the target
                        // or its PurchaseInteraction is gone, the purchase is no longer available
                        // or active, or the marker was destroyed. For example, a drone that has
                        // been repaired reports available as false and loses its marker here.
                        if (!enabled.Value || !Stage.instance || !purchase || !purchase.available || !purchase.gameObject.activeInHierarchy || !entry.Value)
                        {
                            stale.Add(entry.Key);
                        }
                    }
                    foreach (GameObject target in stale)
                    {
                        Remove(target, registry);
                    }
                    // Destroyed targets compare as false in Unity, so they are pruned to keep the
                    // set from growing across stages.
                    failed.RemoveWhere(target => !target);
                    if (!enabled.Value || !Stage.instance)
                    {
                        return;
                    }

                    // Locater's hide flag is read once per scan and applied to both refreshed and
                    // new markers.
                    bool hidden = (bool)hiddenField.GetValue(locater);
                    foreach (PurchaseInteraction purchase in InstanceTracker.GetInstancesList<PurchaseInteraction>())
                    {
                        if (!purchase || !purchase.available || !purchase.gameObject.activeInHierarchy)
                        {
                            continue;
                        }
                        GameObject target = purchase.gameObject;
                        var repair = target.GetComponent<DronePurchaseRepair>();
                        SummonMasterBehavior summon = target.GetComponent<SummonMasterBehavior>();
                        string summonedName = summon && summon.masterPrefab ? summon.masterPrefab.name : null;
                        if (!DroneTargetClassifier.IsDroneRepair(target.name, summonedName, repair != null))
                        {
                            continue;
                        }
                        GameObject marker;
                        // An owned marker that is still alive is put back in the registry in case
                        // its entry was removed, and re-tinted so a changed color setting applies.
                        if (owned.TryGetValue(target, out marker) && marker)
                        {
                            registry[target] = marker;
                            Tint(marker);
                            marker.SetActive(!hidden);
                            continue;
                        }
                        // An existing registry entry means another marker already covers this
                        // target, so none is added.
                        if (registry.ContainsKey(target) || failed.Contains(target))
                        {
                            continue;
                        }
                        try
                        {
                            // The argument list matches CreateChestIndicator(Vector3, GameObject,
                            // string), and the marker is expected in the registry under target
                            // afterwards. With an offset of 2, the marker sits 2 + 9 = 11 units
                            // above the target.
                            createMarker.Invoke(locater, new object[] { target.transform.position + Vector3.up * (yOffset.Value + 9f), target, "DroneRepair" });
                            if (!registry.TryGetValue(target, out marker) || !marker)
                            {
                                throw new InvalidOperationException("Locater did not return a drone marker.");
                            }
                            owned[target] = marker;
                            marker.name = "LocaterFix_UnrepairedDroneMarker";
                            Tint(marker);
                            marker.SetActive(!hidden);
                            logger.LogInfo("Drone marker added: " + target.name + " at " + target.transform.position);
                        }
                        catch (Exception ex)
                        {
                            // After a failure the target is skipped on later scans, which keeps
                            // one bad object from logging an error every half second.
                            failed.Add(target);
                            logger.LogError("Drone marker creation failed for " + target.name + ": " + ex);
                        }
                    }
            }
            catch (Exception ex)
            {
                // Errors outside marker creation are logged once, and the next coroutine tick
                // simply tries again.
                if (!reportedFailure)
                {
                    reportedFailure = true;
                    logger.LogError("Drone marker scan failed (further scan errors suppressed): " + ex);
                }
            }
        }

        /// <summary>
        /// The controller is disabled before its four color states are set to one color. Every icon
        /// sprite is swapped for the generated drone icon.
        /// </summary>
        private void Tint(GameObject marker)
        {
            ChargeIndicatorController controller = marker.GetComponent<ChargeIndicatorController>();
            if (!controller)
            {
                return;
            }
            controller.enabled = false;
            controller.spriteBaseColor = color.Value;
            controller.spriteFlashColor = color.Value;
            controller.spriteChargedColor = color.Value;
            controller.spriteChargingColor = color.Value;
            if (controller.iconSprites != null)
            {
                foreach (SpriteRenderer sprite in controller.iconSprites)
                {
                    if (sprite)
                    {
                        sprite.sprite = icon;
                        sprite.color = color.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Expects target to be a key of owned. The registry entry is removed only while it still
        /// points at this marker, so a marker registered by someone else for the same target is
        /// kept.
        /// </summary>
        private void Remove(GameObject target, Dictionary<GameObject, GameObject> registry)
        {
            GameObject marker = owned[target];
            GameObject registered;
            if (registry.TryGetValue(target, out registered) && registered == marker)
            {
                registry.Remove(target);
            }
            if (marker)
            {
                Object.Destroy(marker);
            }
            owned.Remove(target);
            logger.LogDebug("Drone marker removed after repair, destruction or scene/config change.");
        }

        /// <summary>
        /// Builds a 64x64 RGBA texture without mipmaps. The Color array starts as all (0,0,0,0),
        /// which is transparent, and eight white rectangles are drawn into it. Apply(false, true)
        /// uploads the texture and frees its CPU copy. With a centered pivot and 64 pixels per
        /// unit, the sprite is one world unit wide.
        /// </summary>
        private Sprite CreateIcon()
        {
            iconTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[64 * 64];
            Rect(pixels, 4, 43, 22, 5);
            Rect(pixels, 38, 43, 22, 5);
            Rect(pixels, 13, 34, 5, 14);
            Rect(pixels, 46, 34, 5, 14);
            Rect(pixels, 15, 32, 34, 5);
            Rect(pixels, 23, 23, 18, 17);
            Rect(pixels, 25, 11, 14, 5);
            Rect(pixels, 29, 7, 6, 14);
            iconTexture.SetPixels(pixels);
            iconTexture.Apply(false, true);
            iconTexture.filterMode = FilterMode.Bilinear;
            iconTexture.wrapMode = TextureWrapMode.Clamp;
            return Sprite.Create(iconTexture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
        }

        /// <summary>
        /// Fills a rectangle in a row-major 64-wide buffer at index row*64+col. For example,
        /// Rect(pixels, 4, 43, 22, 5) fills rows 43 to 47 and columns 4 to 25. Callers must keep
        /// x+width and y+height at or below 64.
        /// </summary>
        private static void Rect(Color[] pixels, int x, int y, int width, int height)
        {
            for (int row = y; row < y + height; row++)
            {
                for (int col = x; col < x + width; col++)
                {
                    pixels[row * 64 + col] = Color.white;
                }
            }
        }

        /// <summary>
        /// Calling it again does nothing. The keys are copied because Remove changes owned, and
        /// markers are removed only while Locater still exists. The icon and texture this helper
        /// made are destroyed.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (locater)
            {
                Dictionary<GameObject, GameObject> registry = Registry;
                foreach (GameObject target in new List<GameObject>(owned.Keys))
                {
                    Remove(target, registry);
                }
            }
            if (icon)
            {
                Object.Destroy(icon);
            }
            if (iconTexture)
            {
                Object.Destroy(iconTexture);
            }
        }
    }

    /// <summary>
    /// Tests are applied in order: a DronePurchaseRepair component, then a summoned master name
    /// containing "Drone", then an object name containing "Drone" together with "Broken" or
    /// "Repair". For example, "Drone1Broken" matches, while "DroneStation" matches only through its
    /// summoned master.
    /// </summary>
    internal static class DroneTargetClassifier
    {
        internal static bool IsDroneRepair(string objectName, string summonedMasterName, bool hasRepairComponent)
        {
            if (hasRepairComponent)
            {
                return true;
            }
            if (Contains(summonedMasterName, "Drone"))
            {
                return true;
            }
            return Contains(objectName, "Drone") && (Contains(objectName, "Broken") || Contains(objectName, "Repair"));
        }

        private static bool Contains(string value, string token)
        {
            // A null value never matches; the search is ordinal and ignores case.
            return value != null && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
