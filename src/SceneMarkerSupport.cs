/*
 * Adds teleporter, ritual gong and newt altar markers to the plugin held in `locater`. It reaches
 * that plugin's private indicator factories, marker registry, hidden flag and config entries
 * through reflection. Monitor runs Rescan every half second. Each pass drops markers whose target
 * is gone or no longer qualifies, then calls EnsureMarker for every current target; EnsureMarker
 * reuses a registry entry or invokes a factory, then positions, colors and shows or hides the
 * marker. The owned and ownedKinds maps share keys and mark which registry entries belong to this
 * class, so BeforeLocaterScan and Dispose strip exactly those.
 */
namespace IxvoTec.LocaterFix;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;

internal sealed class SceneMarkerSupport : IDisposable
{
    private readonly BaseUnityPlugin locater;
    private readonly ManualLogSource logger;
    /// <summary>
    /// The three factories are invoked with (anchor position, target) and, for the gong factory, an
    /// extra label string; their return values are ignored.
    /// </summary>
    private readonly MethodInfo createTeleporter, createGong, createNewtAltar;
    private readonly FieldInfo registryField, hiddenField;
    private readonly ConfigEntry<bool> showTeleporter, showNewtAltar;
    private readonly ConfigEntry<Color> teleporterColor, newtAltarColor;
    private readonly ConfigEntry<float> yOffset;
    private readonly ConfigEntry<bool> showGongs;
    private readonly ConfigEntry<Color> gongColor;
    private readonly ConfigEntry<bool> hideDuplicateTeleporter;
    /// <summary>
    /// Maps each target to the marker this class placed in the registry; every key also appears in
    /// ownedKinds, and Remove deletes both together.
    /// </summary>
    private readonly Dictionary<GameObject, GameObject> owned = new Dictionary<GameObject, GameObject>();
    private readonly Dictionary<GameObject, SceneMarkerKind> ownedKinds = new Dictionary<GameObject, SceneMarkerKind>();
    /// <summary>
    /// Reused buffer of targets to remove, because owned cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private readonly List<GameObject> stale = new List<GameObject>();
    /// <summary>
    /// Targets whose marker setup threw; EnsureMarker skips them until Rescan prunes them after the
    /// target is destroyed.
    /// </summary>
    private readonly HashSet<GameObject> failed = new HashSet<GameObject>();
    private Texture2D iconTexture;
    private Sprite gongIcon;
    /// <summary>
    /// reportedFailure makes Rescan log only its first exception; later scan errors are swallowed
    /// silently.
    /// </summary>
    private bool disposed, reportedFailure;
    private enum SceneMarkerKind { Teleporter, Gong, NewtAltar }

    /// <summary>
    /// Throws MissingMemberException if any reflected method, field or config entry is absent or
    /// the registry is null, so the caller must be ready to catch it; in that case nothing is bound
    /// to config.
    /// </summary>
    internal SceneMarkerSupport(BaseUnityPlugin original, ConfigFile config, ManualLogSource log)
    {
        locater = original; logger = log;
        var type = original.GetType();
        createTeleporter = AccessTools.DeclaredMethod(type, "CreateTeleporterIndicator");
        createGong = AccessTools.DeclaredMethod(type, "CreateChestIndicator");
        createNewtAltar = AccessTools.DeclaredMethod(type, "CreateAltarIndicator");
        registryField = AccessTools.DeclaredField(type, "shrineIndicators");
        hiddenField = AccessTools.DeclaredField(type, "markersHidden");
        showTeleporter = ReadConfig<bool>(type, "showTeleporter"); teleporterColor = ReadConfig<Color>(type, "teleporterColor");
        showNewtAltar = ReadConfig<bool>(type, "showNewtAltar"); newtAltarColor = ReadConfig<Color>(type, "newtAltarColor"); yOffset = ReadConfig<float>(type, "markerYOffset");
        if (createTeleporter == null || createGong == null || createNewtAltar == null || registryField == null || hiddenField == null || Registry == null) throw new MissingMemberException("Locater scene-marker integration points are unavailable.");
        showGongs = config.Bind("Ritual gong markers", "Show ritual gongs", true, "用独立圆锣图标标记当前可敲响的仪式之锣。Mark currently usable ritual gongs with a separate gong icon.");
        gongColor = config.Bind("Ritual gong markers", "Marker color", new Color(1f, 0.65f, 0.2f, 1f), "仪式之锣标记颜色。Ritual gong marker color.");
        hideDuplicateTeleporter = config.Bind("Teleporter markers", "Hide duplicate teleporter marker", true, "TeleporterShowRedux 已设为始终显示时，隐藏 Locater 的重复传送器标记。Hide Locater's duplicate when TeleporterShowRedux is configured to always show its indicator.");
        gongIcon = CreateGongIcon();
    }
    /// <summary>
    /// A missing field and a field that is not a ConfigEntry&lt;T&gt; both end in the same
    /// exception.
    /// </summary>
    private ConfigEntry<T> ReadConfig<T>(Type type, string name) => AccessTools.DeclaredField(type, name)?.GetValue(locater) as ConfigEntry<T> ?? throw new MissingMemberException("Locater configuration missing: " + name);
    /// <summary>
    /// Read fresh on every access, so if the plugin swaps in a new dictionary, the new one is used.
    /// </summary>
    private Dictionary<GameObject, GameObject> Registry => (Dictionary<GameObject, GameObject>)registryField.GetValue(locater);

    /// <summary>
    /// Teleporter components under a TrialGongInteraction parent are excluded, so a gong that also
    /// carries a teleporter component is never marked as a teleporter.
    /// </summary>
    internal static bool IsRealTeleporter(GameObject target) => target && target.activeInHierarchy && target.GetComponent<TeleporterInteraction>() && !target.GetComponentInParent<TrialGongInteraction>();

    /// <summary>
    /// A null target yields Other; portal types other than the three listed stay None before
    /// AltarTargetRules.Classify decides from portal kind, purchase presence, name token and
    /// gold-shrine flag.
    /// </summary>
    internal static AltarKind GetAltarKind(GameObject target)
    {
        if (!target) return AltarKind.Other;
        var purchase = target.GetComponent<PurchaseInteraction>();
        var portal = target.GetComponent<PortalStatueBehavior>();
        var portalKind = AltarPortalKind.None;
        if (portal) switch (portal.portalType)
        {
            case PortalStatueBehavior.PortalType.Shop: portalKind = AltarPortalKind.Shop; break;
            case PortalStatueBehavior.PortalType.Goldshores: portalKind = AltarPortalKind.Goldshores; break;
            case PortalStatueBehavior.PortalType.Coin: portalKind = AltarPortalKind.CoinSlot; break;
        }
        return AltarTargetRules.Classify(portalKind, purchase != null, purchase ? purchase.displayNameToken : null, purchase && purchase.isGoldShrine);
    }

    /// <summary>
    /// The purchase counts as usable only if it exists, is active and enabled, and reports
    /// available.
    /// </summary>
    internal bool ShouldShowNewtAltar(GameObject target)
    {
        if (disposed || target == null) return false;
        var purchase = target.GetComponent<PurchaseInteraction>();
        return AltarTargetRules.ShowNewt(GetAltarKind(target), showNewtAltar.Value, target.activeInHierarchy, purchase && purchase.isActiveAndEnabled && purchase.available);
    }
    /// <summary>
    /// Returns false when the plugin with that id is loaded, its instance is active, and its
    /// "General"/"Always Show" entry exists and is true; if the entry is missing, the teleporter
    /// marker is still shown.
    /// </summary>
    internal bool ShouldShowTeleporter()
    {
        if (disposed || !showTeleporter.Value) return false;
        if (hideDuplicateTeleporter.Value && Chainloader.PluginInfos.TryGetValue("com.Pipman3000.TeleShowRedux", out var tele)
            && tele.Instance is var instance && instance != null && instance.gameObject.activeInHierarchy && instance.Config.TryGetEntry("General", "Always Show", out ConfigEntry<bool> entry) && entry.Value) return false;
        return true;
    }
    /// <summary>
    /// Ends on the first check after Dispose; starting it as a coroutine is left to the caller.
    /// </summary>
    internal IEnumerator Monitor()
    {
        var delay = new WaitForSeconds(.5f);
        while (!disposed) { Rescan(); yield return delay; }
    }
    internal void BeforeLocaterScan()
    {
        // Iterates over a copy of the keys because Remove edits owned; afterwards the registry
        // holds none of this class's markers, and the next Rescan recreates them.
        if (!disposed && locater) foreach (var target in new List<GameObject>(owned.Keys)) Remove(target, Registry);
    }
    /// <summary>
    /// Beyond the flags, the gong must be in its wait-for-interaction state. If the local user has
    /// a body with an Interactor, the gong must also report Available for it; with no such body,
    /// that last check passes.
    /// </summary>
    private bool IsUsableGong(TrialGongInteraction gong)
    {
        if (!showGongs.Value || !gong || !gong.gameObject.activeInHierarchy || !gong.Network_available
            || gong.trialGongState is not EntityStates.Interactables.TrialGong.GongWaitForInteraction) return false;
        var user = LocalUserManager.GetFirstLocalUser();
        var interactor = user?.cachedBody ? user.cachedBody.GetComponent<Interactor>() : null;
        return !interactor || gong.GetInteractability(interactor) == Interactability.Available;
    }
    internal void Rescan()
    {
        if (disposed || !locater) return;
        try
        {
            // The teleporter setting and instance are read once so every owned marker in this pass
            // is judged against the same values.
            var registry = Registry; var showTele = ShouldShowTeleporter(); var teleporter = TeleporterInteraction.instance;
            stale.Clear();
            foreach (var pair in owned)
            {
                // Unity's bool conversion treats destroyed objects as false; with no Run, every
                // owned marker becomes stale, which clears all markers when a run ends.
                bool valid = Run.instance && pair.Key && pair.Value;
                if (valid)
                {
                    var kind = ownedKinds[pair.Key];
                    if (kind == SceneMarkerKind.NewtAltar) valid = ShouldShowNewtAltar(pair.Key);
                    else if (kind == SceneMarkerKind.Gong) valid = IsUsableGong(pair.Key.GetComponent<TrialGongInteraction>());
                    else valid = showTele && teleporter && pair.Key == teleporter.gameObject && IsRealTeleporter(pair.Key);
                }
                if (!valid) stale.Add(pair.Key);
            }
            // Removal happens after the loop so owned is not modified while enumerated.
            foreach (var target in stale) Remove(target, registry);
            // Drops destroyed targets so the failure set does not hold dead objects.
            failed.RemoveWhere(target => !target);
            // Cleanup above still runs outside a run; creation below needs one.
            if (!Run.instance) return;
            if (showTele && teleporter && IsRealTeleporter(teleporter.gameObject)) EnsureMarker(teleporter.gameObject, SceneMarkerKind.Teleporter, registry);
            // FindObjectsOfType searches the scene on every pass while gong markers are enabled.
            if (showGongs.Value) foreach (var gong in UnityEngine.Object.FindObjectsOfType<TrialGongInteraction>()) if (IsUsableGong(gong)) EnsureMarker(gong.gameObject, SceneMarkerKind.Gong, registry);
            if (showNewtAltar.Value) foreach (var purchase in InstanceTracker.GetInstancesList<PurchaseInteraction>()) if (purchase && ShouldShowNewtAltar(purchase.gameObject)) EnsureMarker(purchase.gameObject, SceneMarkerKind.NewtAltar, registry);
        }
        catch (Exception ex) { if (!reportedFailure) { reportedFailure = true; logger.LogError("Scene marker scan failed (further scan errors suppressed): " + ex); } }
    }
    /// <summary>
    /// Either adopts an existing registry marker or creates one, then reapplies position, color,
    /// icon and visibility on every call.
    /// </summary>
    private void EnsureMarker(GameObject target, SceneMarkerKind kind, Dictionary<GameObject, GameObject> registry)
    {
        if (failed.Contains(target)) return;
        try
        {
            GameObject marker;
            // A marker in owned that has been destroyed is treated as absent and replaced.
            if (!owned.TryGetValue(target, out marker) || !marker)
            {
                bool created = false;
                // A live marker already registered for the target is adopted rather than
                // duplicated, and the log then shows created=False.
                if (!registry.TryGetValue(target, out marker) || !marker)
                {
                    // The anchor is the configured offset plus 9 above the target; with an offset
                    // of 2, the marker sits 11 units up.
                    var anchor = target.transform.position + Vector3.up * (yOffset.Value + 9f);
                    if (kind == SceneMarkerKind.Gong) createGong.Invoke(locater, new object[] { anchor, target, "RitualGong" });
                    else if (kind == SceneMarkerKind.NewtAltar) createNewtAltar.Invoke(locater, new object[] { anchor, target });
                    else createTeleporter.Invoke(locater, new object[] { anchor, target });
                    // The new marker is read back from the registry, which the factory is expected
                    // to fill; if it is missing, the target is marked failed.
                    if (!registry.TryGetValue(target, out marker) || !marker) throw new InvalidOperationException("Locater did not return a scene marker.");
                    created = true;
                }
                owned[target] = marker; ownedKinds[target] = kind; marker.name = "LocaterFix_" + kind + "Marker";
                logger.LogInfo(kind + " marker tracked: " + target.name + " at " + target.transform.position + "; created=" + created);
            }
            // Rewriting the entry every pass puts this marker back if the registry entry was
            // removed or replaced.
            registry[target] = marker;
            marker.transform.position = target.transform.position + Vector3.up * (yOffset.Value + 9f);
            var controller = marker.GetComponent<ChargeIndicatorController>();
            if (controller)
            {
                var color = kind == SceneMarkerKind.NewtAltar ? newtAltarColor.Value : kind == SceneMarkerKind.Gong ? gongColor.Value : teleporterColor.Value;
                // The controller is disabled and all four of its state colors are set to the one
                // configured color.
                controller.enabled = false; controller.spriteBaseColor = controller.spriteFlashColor = controller.spriteChargedColor = controller.spriteChargingColor = color;
                if (controller.iconSprites != null) foreach (var sprite in controller.iconSprites) if (sprite)
                {
                    if (kind == SceneMarkerKind.Gong) sprite.sprite = gongIcon;
                    sprite.color = color;
                }
            }
            // The marker follows the plugin's hidden flag on every pass.
            marker.SetActive(!(bool)hiddenField.GetValue(locater));
        }
        catch (Exception ex) { failed.Add(target); logger.LogError("Scene marker creation failed for " + target.name + ": " + ex); }
    }
    /// <summary>
    /// Expects target to be in owned. The registry entry is deleted only if it still points at this
    /// class's marker, so a marker the plugin put there is left in place.
    /// </summary>
    private void Remove(GameObject target, Dictionary<GameObject, GameObject> registry)
    {
        var marker = owned[target];
        if (registry.TryGetValue(target, out var current) && current == marker) registry.Remove(target);
        if (marker) UnityEngine.Object.Destroy(marker);
        owned.Remove(target); ownedKinds.Remove(target);
        logger.LogDebug("Scene marker removed after interaction, destruction or configuration change.");
    }
    private Sprite CreateGongIcon()
    {
        // The 64×64 texture starts fully transparent because default Color has zero alpha; only
        // the shapes are painted white.
        iconTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        // Pixels are written at row * 64 + column, the order in which SetPixels reads rows of 64.
        var pixels = new Color[4096];
        for (int row = 0; row < 64; row++) for (int column = 0; column < 64; column++)
        {
            // Ring pixels have squared distance 169 to 324 from (27, 34), a band from radius 13 to
            // 18; the inner dot has radius 5 around the same point.
            int dx = column - 27, dy = row - 34, distanceSquared = dx * dx + dy * dy;
            bool ring = distanceSquared >= 169 && distanceSquared <= 324, innerDot = distanceSquared <= 25;
            bool stand = column >= 5 && column <= 9 && row >= 8 && row <= 57 || column >= 45 && column <= 49 && row >= 8 && row <= 57 || row >= 54 && row <= 58 && column >= 5 && column <= 49 || row <= 9 && row >= 5 && column >= 1 && column <= 15 || row <= 9 && row >= 5 && column >= 39 && column <= 53;
            // A diagonal band where column + row stays within 2 of 72, clipped to the box 38–59 by
            // 13–35.
            bool mallet = column >= 38 && column <= 59 && row >= 13 && row <= 35 && Math.Abs(column + row - 72) <= 2;
            bool head = (column - 39) * (column - 39) + (row - 33) * (row - 33) <= 25;
            if (ring || innerDot || stand || mallet || head) pixels[row * 64 + column] = Color.white;
        }
        // Apply(false, true) uploads the pixels without mipmaps and makes the texture unreadable
        // from script afterwards.
        iconTexture.SetPixels(pixels); iconTexture.Apply(false, true);
        iconTexture.filterMode = FilterMode.Bilinear; iconTexture.wrapMode = TextureWrapMode.Clamp;
        // With 64 pixels per unit, the sprite is one unit wide, and its pivot is at its center.
        return Sprite.Create(iconTexture, new Rect(0f, 0f, 64f, 64f), new Vector2(.5f, .5f), 64f);
    }
    /// <summary>
    /// Safe to call twice; disposed is set first so Monitor stops and the visibility checks return
    /// false.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (locater) foreach (var target in new List<GameObject>(owned.Keys)) Remove(target, Registry);
        // The sprite and texture are destroyed separately because CreateGongIcon created both.
        if (gongIcon) UnityEngine.Object.Destroy(gongIcon);
        if (iconTexture) UnityEngine.Object.Destroy(iconTexture);
    }
}
