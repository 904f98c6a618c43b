// Stand-in for the Locater mod (com.Hyru.Locater 1.3.5), which LocaterFix repairs and extends: its marker
// registry and settings, read by name, and its marker factories. It is not Locater's released assembly,
// so LocaterFix's supported-binary check refuses it.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace Locater
{
    [BepInPlugin("com.Hyru.Locater", "Locater", "1.3.5")]
    public sealed class LocaterPlugin : BaseUnityPlugin
    {
        // Marked target to its marker.
        public Dictionary<GameObject, GameObject> shrineIndicators = new Dictionary<GameObject, GameObject>();
        public bool markersHidden;
        public ConfigEntry<float> markerYOffset;
        public ConfigEntry<bool> showTeleporter, showNewtAltar;
        public ConfigEntry<Color> teleporterColor, newtAltarColor;

        private void Awake()
        {
            markerYOffset = Config.Bind("General", "Marker Y offset", 2f, "Height of markers above their target.");
            showTeleporter = Config.Bind("Teleporter", "Show teleporter", true, "Mark the teleporter.");
            teleporterColor = Config.Bind("Teleporter", "Color", new Color(1f, 0.2f, 0.2f, 1f), "Teleporter marker color.");
            showNewtAltar = Config.Bind("Newt altar", "Show newt altars", true, "Mark newt altars.");
            newtAltarColor = Config.Bind("Newt altar", "Color", new Color(0.3f, 0.6f, 1f, 1f), "Newt altar marker color.");
        }

        public void CreateChestIndicator(Vector3 position, GameObject target, string kind) => CreateIndicator(position, target, kind, Color.white);

        public void CreateTeleporterIndicator(Vector3 position, GameObject shrine) => CreateIndicator(position, shrine, "Teleporter", teleporterColor.Value);

        public void CreateAltarIndicator(Vector3 position, GameObject target) => CreateIndicator(position, target, "NewtAltar", newtAltarColor.Value);

        // Locater's markers are built without the off-screen edge components, so the stand-in has none to strip.
        public void RemoveEdgeComponents(GameObject indicator)
        {
        }

        // Locater's test-spawn postfix on SceneDirector.PopulateScene; the stand-in does not register it.
        public void OnPopulateScenePostfix(SceneDirector director)
        {
        }

        // Drops every registered marker and marks the scene again: teleporters by name, available chests.
        public void ScanAndCreateMarkers()
        {
            foreach (GameObject marker in shrineIndicators.Values)
            {
                Destroy(marker);
            }
            shrineIndicators.Clear();
            foreach (Transform candidate in FindObjectsOfType<Transform>())
            {
                if (showTeleporter.Value && candidate.name.Contains("Teleporter"))
                {
                    CreateTeleporterIndicator(Above(candidate), candidate.gameObject);
                }
            }
            foreach (PurchaseInteraction purchase in InstanceTracker.GetInstancesList<PurchaseInteraction>())
            {
                if (purchase.available && purchase.name.Contains("Chest"))
                {
                    CreateChestIndicator(Above(purchase.transform), purchase.gameObject, "Chest");
                }
            }
        }

        private Vector3 Above(Transform target) => target.position + Vector3.up * markerYOffset.Value;

        private void CreateIndicator(Vector3 position, GameObject target, string kind, Color color)
        {
            var marker = new GameObject("Locater_" + kind + "Indicator");
            marker.transform.position = position;
            var controller = marker.AddComponent<ChargeIndicatorController>();
            controller.spriteBaseColor = controller.spriteFlashColor = controller.spriteChargedColor = controller.spriteChargingColor = color;
            controller.iconSprites = new[] { Child<SpriteRenderer>(marker, "Icon") };
            controller.iconSprites[0].color = color;
            controller.chargingText = Child<TextMeshPro>(marker, "ChargingText");
            controller.pingText = Child<TextMeshPro>(marker, "PingText");
            RemoveEdgeComponents(marker);
            shrineIndicators[target] = marker;
        }

        private static T Child<T>(GameObject parent, string name) where T : Component
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child.AddComponent<T>();
        }
    }
}
