/*
 * Builds the shared scene every test uses: it sends console output to a buffer, creates a manager
 * object, loads LocaterPlugin on it and, unless told otherwise, adds a Run and a Stage. Make
 * records every object it creates, so Dispose can destroy those objects after destroying the
 * markers in Locater's registry. Load registers plugins in Chainloader.PluginInfos before adding
 * them. Dispose also clears the static plugin table, the local users and the current language, and
 * restores the console. Each test must dispose its scene so the next test starts clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Locater;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The stand-in scene is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxvoTec.LocaterFix.Tests
{
    /// <summary>
    /// A stand-in scene with Locater loaded the way BepInEx loads it and, by default, a run on a
    /// stage. It captures the console log and destroys all it made on Dispose.
    /// </summary>
    internal sealed class StandInScene : IDisposable
    {
        private readonly List<GameObject> made = new List<GameObject>();
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// The original Console.Out is captured when the field is set, before the constructor
        /// redirects it, so that Dispose can put it back.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        /// <summary>
        /// This ConfigFile belongs to no plugin; tests pass it to SceneMarkerSupport and bind the
        /// fix's options on it directly.
        /// </summary>
        internal readonly ConfigFile Config = new ConfigFile();
        internal readonly ManualLogSource Logger = new ManualLogSource("Locater Fix");
        internal readonly GameObject Manager;
        internal readonly LocaterPlugin Locater;

        internal StandInScene(bool run = true)
        {
            // The redirect comes first so that output written while Locater loads also lands in
            // Log.
            Console.SetOut(log);
            Manager = Make("BepInEx_Manager");
            Locater = Load<LocaterPlugin>();
            if (run)
            {
                Add<Run>("Run");
                Add<Stage>("Stage");
            }
        }

        internal string Log => log.ToString();

        /// <summary>
        /// The registry is Locater's own shrineIndicators dictionary, mapping each target object to
        /// its marker object.
        /// </summary>
        internal Dictionary<GameObject, GameObject> Registry => Locater.shrineIndicators;

        internal GameObject Make(string name, float x = 0f, GameObject parent = null)
        {
            var gameObject = new GameObject(name);
            gameObject.transform.position = new Vector3(x, 0f, 0f);
            // Unity's overloaded bool keeps the object at the root when the parent is null or
            // destroyed.
            if (parent)
            {
                gameObject.transform.SetParent(parent.transform);
            }
            made.Add(gameObject);
            return gameObject;
        }

        internal T Add<T>(string name, float x = 0f) where T : Component => Make(name, x).AddComponent<T>();

        /// <summary>PluginInfo registered, component added to the manager (Awake runs), Instance set.</summary>
        internal T Load<T>() where T : BaseUnityPlugin
        {
            var info = new PluginInfo { Metadata = typeof(T).GetCustomAttribute<BepInPlugin>() };
            // Entries are keyed by GUID, so loading a second type with the same GUID replaces the
            // earlier entry.
            Chainloader.PluginInfos[info.Metadata.GUID] = info;
            // AddComponent runs Awake at once, while info.Instance is still unset.
            T plugin = Manager.AddComponent<T>();
            info.Instance = plugin;
            return plugin;
        }

        internal Interactor SetLocalBody(float x)
        {
            var body = Add<CharacterBody>("LocalBody", x);
            // The LocalUser is added to the static localUsersList, which Dispose clears.
            LocalUserManager.localUsersList.Add(new LocalUser { cachedBody = body });
            return body.gameObject.AddComponent<Interactor>();
        }

        /// <summary>
        /// The dictionary indexer throws when the target has no marker, so callers use this only
        /// after a marker is expected.
        /// </summary>
        internal ChargeIndicatorController Marker(GameObject target) => Registry[target].GetComponent<ChargeIndicatorController>();

        /// <summary>
        /// Each channel is divided by 255, so Hex(255, 128, 0) is roughly (1, 0.5, 0) with alpha
        /// fixed at 1.
        /// </summary>
        internal static Color Hex(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f, 1f);

        public void Dispose()
        {
            // Markers are created by Locater or by the fix rather than by Make, so they are
            // destroyed here from a copy of the registry's values.
            foreach (GameObject marker in Registry.Values.ToList())
            {
                Object.Destroy(marker);
            }
            foreach (GameObject gameObject in made)
            {
                Object.Destroy(gameObject);
            }
            // These tables and the language are static, so they are reset here to keep one test's
            // plugins and local user out of the next test.
            Chainloader.PluginInfos.Clear();
            LocalUserManager.localUsersList.Clear();
            Language.currentLanguage = null;
            Console.SetOut(console);
        }
    }
}
