// Does BepInEx's part on the stand-in host: loads Locater, then LocaterFix, into the manager object,
// then shuts down. The output is the BepInEx-style log.
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using IxvoTec.LocaterFix;
using Locater;
using UnityEngine;

var log = new ManualLogSource("BepInEx");
var manager = new GameObject("BepInEx_Manager");

void Load<T>() where T : BaseUnityPlugin
{
    var info = new PluginInfo { Metadata = typeof(T).GetCustomAttribute<BepInPlugin>() };
    log.LogInfo("Loading [" + info.Metadata.Name + " " + info.Metadata.Version + "]");
    Chainloader.PluginInfos[info.Metadata.GUID] = info;
    info.Instance = manager.AddComponent<T>();
}

Load<LocaterPlugin>();
Load<LocaterFixPlugin>();
log.LogInfo("Chainloader startup complete");
Object.Destroy(manager);
log.LogInfo("Shut down");
