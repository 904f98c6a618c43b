/*
 * Maintains teleporter and ritual gong markers by borrowing the wrapped plugin's private marker
 * factories, marker registry and settings through reflection. The constructor resolves those
 * members up front and fails if any is missing. Monitor then runs Rescan every half second: Rescan
 * drops tracked markers whose target no longer qualifies, and EnsureMarker creates or reuses one
 * marker per qualifying target. The owned map and the wrapped plugin's registry hold the same
 * marker objects, so removal must keep both in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using  EntityStates.Interactables.TrialGong;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
namespace IxvoTec.LocaterFix{
/// <summary>Keeps Locater's teleporter and ritual gong markers in step with the live scene.</summary>
internal sealed class SceneMarkerSupport:IDisposable{private readonly BaseUnityPlugin locater;private readonly ManualLogSource logger;private readonly MethodInfo createTeleporter;private readonly MethodInfo createGong;private readonly FieldInfo registryField;private readonly FieldInfo hiddenField;private readonly ConfigEntry<bool> showTeleporter,showGongs,hideDuplicateTeleporter;private readonly ConfigEntry<Color> teleporterColor,gongColor;private readonly ConfigEntry<float> yOffset;private readonly Dictionary<GameObject,GameObject> owned=new Dictionary<GameObject,GameObject>();private readonly List<GameObject> stale=new List<GameObject>();private readonly HashSet<GameObject> failed=new HashSet<GameObject>();private Texture2D iconTexture;private Sprite gongIcon;private bool disposed;private bool reportedFailure;
/// <summary>
/// Every reflected member is resolved and the registry is read before any setting is bound. A
/// missing factory, field or registry throws here, so the object never exists half-wired. The gong
/// icon is built last and kept until Dispose.
/// </summary>
internal SceneMarkerSupport(BaseUnityPlugin original,ConfigFile config,ManualLogSource log){locater=original;logger=log;Type t=original.GetType();createTeleporter=AccessTools.DeclaredMethod(t,"CreateTeleporterIndicator");createGong=AccessTools.DeclaredMethod(t,"CreateChestIndicator");registryField=AccessTools.DeclaredField(t,"shrineIndicators");hiddenField=AccessTools.DeclaredField(t,"markersHidden");showTeleporter=ReadConfig<bool>(t,"showTeleporter");teleporterColor=ReadConfig<Color>(t,"teleporterColor");yOffset=ReadConfig<float>(t,"markerYOffset");if(createTeleporter==null||createGong==null||registryField==null||hiddenField==null||Registry==null)throw new MissingMemberException("Locater scene-marker integration points are unavailable.");showGongs=config.Bind("Ritual gong markers","Show ritual gongs",true,"用独立圆锣图标标记当前可敲响的仪式之锣。Mark currently usable ritual gongs with a separate gong icon.");gongColor=config.Bind("Ritual gong markers","Marker color",new Color(1f,.65f,.2f,1f),"仪式之锣标记颜色。Ritual gong marker color.");hideDuplicateTeleporter=config.Bind("Teleporter markers","Hide duplicate teleporter marker",true,"TeleporterShowRedux 已设为始终显示时，隐藏 Locater 的重复传送器标记。Hide Locater's duplicate when TeleporterShowRedux is configured to always show its indicator.");gongIcon=CreateGongIcon();}
/// <summary>
/// The field must exist and hold a ConfigEntry of exactly type T. A missing field or a different
/// entry type both end in MissingMemberException naming the setting.
/// </summary>
private ConfigEntry<T> ReadConfig<T>(Type type,string name){FieldInfo field=AccessTools.DeclaredField(type,name);ConfigEntry<T> value=field==null?null:field.GetValue(locater) as ConfigEntry<T>;return value??throw new MissingMemberException("Locater configuration missing: "+name);}
/// <summary>
/// Reads the field on every access, so a dictionary the wrapped plugin has reassigned is still
/// picked up.
/// </summary>
private Dictionary<GameObject,GameObject> Registry=>(Dictionary<GameObject,GameObject>)registryField.GetValue(locater);
/// <summary>
/// Unity's bool conversion rejects destroyed objects. A teleporter component under any ancestor
/// carrying a gong interaction is rejected, so gong-attached teleporter objects never count as the
/// real one.
/// </summary>
internal static bool IsRealTeleporter(GameObject target)=>target&&target.activeInHierarchy&&target.GetComponent<TeleporterInteraction>()&&!target.GetComponentInParent<TrialGongInteraction>();
/// <summary>
/// Returns false after Dispose or when the shared teleporter setting is off. With duplicate hiding
/// enabled, it also returns false when a specific teleporter-indicator plugin is loaded and active
/// and its General/Always Show entry is true. If any part of that lookup fails, the marker stays
/// wanted.
/// </summary>
internal bool ShouldShowTeleporter(){if(disposed||!showTeleporter.Value)return false;PluginInfo info;if(hideDuplicateTeleporter.Value&&Chainloader.PluginInfos.TryGetValue("com.Pipman3000.TeleShowRedux",out info)&&info.Instance is BaseUnityPlugin redux&&redux&&redux.gameObject.activeInHierarchy&&redux.Config.TryGetEntry("General","Always Show",out ConfigEntry<bool> alwaysShow)&&alwaysShow.Value)return false;return true;}
/// <summary>
/// The single WaitForSeconds is reused between yields. The loop ends on the first check after
/// Dispose, so no further scans run.
/// </summary>
internal IEnumerator Monitor(){WaitForSeconds delay=new WaitForSeconds(.5f);while(!disposed){Rescan();yield return delay;}}
/// <summary>Discards every tracked marker so Locater's own scan starts without them.</summary>
internal void BeforeLocaterScan(){if(disposed||!locater)return;foreach(GameObject target in new List<GameObject>(owned.Keys))Remove(target,Registry);}
/// <summary>
/// A gong must be enabled in config, active, network-available and in its waiting state. If there
/// is no local body or interactor, that is enough. Otherwise the game's own interactability check
/// must report Available.
/// </summary>
private bool IsUsableGong(TrialGongInteraction gong){if(!showGongs.Value||!gong||!gong.gameObject.activeInHierarchy||!gong.Network_available||!(gong.trialGongState is GongWaitForInteraction))return false;LocalUser user=LocalUserManager.GetFirstLocalUser();Interactor interactor=user!=null&&user.cachedBody?user.cachedBody.GetComponent<Interactor>():null;return!interactor||gong.GetInteractability(interactor)==Interactability.Available;}
/// <summary>Reconcile scene identity without applying any cost/gold validation to gong availability.</summary>
internal void Rescan(){if(disposed||!locater)return;try{Dictionary<GameObject,GameObject> registry=Registry;bool wantsTeleporter=ShouldShowTeleporter();TeleporterInteraction teleporter=TeleporterInteraction.instance;stale.Clear();foreach(KeyValuePair<GameObject,GameObject> pair in owned){bool fresh=Run.instance&&pair.Key&&pair.Value;if(fresh){TrialGongInteraction gong=pair.Key.GetComponent<TrialGongInteraction>();fresh=gong?IsUsableGong(gong):wantsTeleporter&&teleporter&&pair.Key==teleporter.gameObject&&IsRealTeleporter(pair.Key);}if(!fresh)stale.Add(pair.Key);}foreach(GameObject target in stale)Remove(target,registry);failed.RemoveWhere(target=>!target);if(!Run.instance)return;if(wantsTeleporter&&teleporter&&IsRealTeleporter(teleporter.gameObject))EnsureMarker(teleporter.gameObject,false,registry);if(showGongs.Value)foreach(TrialGongInteraction gong in UnityEngine.Object.FindObjectsOfType<TrialGongInteraction>())if(IsUsableGong(gong))EnsureMarker(gong.gameObject,true,registry);}catch(Exception error){if(!reportedFailure){reportedFailure=true;logger.LogError("Scene marker scan failed (further scan errors suppressed): "+error);}}}
/// <summary>
/// Targets that failed once are skipped until they are destroyed and pruned by Rescan. A marker is
/// reused from the owned map, else from the registry, else created through the factory and read
/// back from the registry, because the factory's return value is not used. The registry entry,
/// position, colors and visibility are reapplied on every pass, since the wrapped plugin may have
/// changed them. Example: with offset 2 the marker sits 11 units above the target.
/// ChargeIndicatorController is disabled so it no longer drives the sprite colors set here.
/// </summary>
private void EnsureMarker(GameObject target,bool isGong,Dictionary<GameObject,GameObject> registry){if(failed.Contains(target))return;try{bool created=false;if(!owned.TryGetValue(target,out GameObject marker)||!marker){if(!registry.TryGetValue(target,out marker)||!marker){Vector3 position=target.transform.position+Vector3.up*(yOffset.Value+9f);if(isGong)createGong.Invoke(locater,new object[]{position,target,"RitualGong"});else createTeleporter.Invoke(locater,new object[]{position,target});if(!registry.TryGetValue(target,out marker)||!marker)throw new InvalidOperationException("Locater did not return a scene marker.");created=true;}owned[target]=marker;marker.name=isGong?"LocaterFix_RitualGongMarker":"LocaterFix_TrueTeleporterMarker";logger.LogInfo((isGong?"Ritual gong":"True teleporter")+" marker tracked: "+target.name+" at "+target.transform.position+"; created="+created);}registry[target]=marker;marker.transform.position=target.transform.position+Vector3.up*(yOffset.Value+9f);ChargeIndicatorController charge=marker.GetComponent<ChargeIndicatorController>();if(charge){Color color=isGong?gongColor.Value:teleporterColor.Value;charge.enabled=false;charge.spriteBaseColor=charge.spriteFlashColor=charge.spriteChargedColor=charge.spriteChargingColor=color;if(charge.iconSprites!=null)foreach(SpriteRenderer renderer in charge.iconSprites)if(renderer){if(isGong)renderer.sprite=gongIcon;renderer.color=color;}}marker.SetActive(!(bool)hiddenField.GetValue(locater));}catch(Exception error){failed.Add(target);logger.LogError("Scene marker creation failed for "+target.name+": "+error);}}
/// <summary>
/// The target must be an owned key, or the indexer throws; every caller passes keys from owned. The
/// registry entry is removed only if it still points at this marker, so a marker the wrapped plugin
/// has since replaced is left alone.
/// </summary>
private void Remove(GameObject target,Dictionary<GameObject,GameObject> registry){GameObject marker=owned[target];if(registry.TryGetValue(target,out GameObject current)&&current==marker)registry.Remove(target);if(marker)UnityEngine.Object.Destroy(marker);owned.Remove(target);logger.LogDebug("Scene marker removed after interaction, destruction or configuration change.");}
/// <summary>
/// Builds a 64×64 white-on-transparent icon from pixel tests. The ring covers squared distances
/// 169–324 from (34,27), a band of radius 13 to 18. The clapper is a disc of radius 5 at the same
/// point. The mallet is a disc of radius 5 at (33,39). The texture is kept in a field so Dispose
/// can destroy it.
/// </summary>
private Sprite CreateGongIcon(){iconTexture=new Texture2D(64,64,TextureFormat.RGBA32,false);Color[] pixels=new Color[64*64];for(int x=0;x<64;x++)for(int y=0;y<64;y++){int dy=y-27,dx=x-34;int d=dy*dy+dx*dx;bool ring=d>=169&&d<=324;bool clapper=d<=25;bool hanger=(y>=5&&y<=9&&x>=8&&x<=57)||(y>=5&&y<=49&&x>=54&&x<=58)||(y>=45&&y<=49&&x>=8&&x<=57)||(y>=1&&y<=15&&x>=5&&x<=9)||(y>=39&&y<=53&&x>=5&&x<=9);bool handle=y>=38&&y<=59&&x>=13&&x<=35&&Math.Abs(y+x-72)<=2;bool mallet=(y-39)*(y-39)+(x-33)*(x-33)<=25;if(ring||clapper||hanger||handle||mallet)pixels[x*64+y]=Color.white;}iconTexture.SetPixels(pixels);iconTexture.Apply(false,true);iconTexture.filterMode=FilterMode.Bilinear;iconTexture.wrapMode=TextureWrapMode.Clamp;return Sprite.Create(iconTexture,new Rect(0,0,64,64),new Vector2(.5f,.5f),64f);}
/// <summary>
/// Repeated calls do nothing. Markers are removed only while the wrapped plugin still exists,
/// because the registry cannot be read without it; the sprite and texture are destroyed either way.
/// </summary>
public void Dispose(){if(disposed)return;disposed=true;if(locater)foreach(GameObject target in new List<GameObject>(owned.Keys))Remove(target,Registry);if(gongIcon)UnityEngine.Object.Destroy(gongIcon);if(iconTexture)UnityEngine.Object.Destroy(iconTexture);}
}}
