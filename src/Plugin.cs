/*
 * Adds three suit model replacements whose prefabs come from an embedded asset bundle, and keeps a
 * per-client veil flag in step over Netcode named messages. Awake binds the settings and starts a
 * coroutine. The coroutine loads the bundle through a disk cache, prepares each prefab once,
 * registers the suits and installs the Harmony patches. Update watches the NetworkManager: it
 * re-registers the message handler when the manager changes and resends the local veil flag every
 * three seconds. Clients send only to the server, which stores each flag and relays it. Each
 * spawned body gets face, tracking, motion and rendering components, and ZenreVexAvailability
 * makes sure all three suit names are in the unlockables list before StartOfRound.Start runs.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Unity.Collections;
using Unity.Netcode;
using ModelReplacement;
using GameNetcodeStuff;

namespace ZenreVex {
 [BepInPlugin("local.weldaria.suits", "ZZZ Weldaria", "1.0.5")]
 [BepInDependency("meow.ModelReplacementAPI")]
 [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.HardDependency)]
 public class Plugin : BaseUnityPlugin {
  /// <summary>
  /// Stays null until LoadModels finishes; WeldariaBody.LoadAssetsAndReturnModel reads it, so no
  /// suit can spawn correctly before then.
  /// </summary>
  internal static AssetBundle Bundle;
  static Stream bundleStream;
  /// <summary>
  /// Static so the spawned components can read the current setting each frame without a reference
  /// to the plugin.
  /// </summary>
  internal static ConfigEntry<bool> EyeTracking,Speech,Blink,HeadTracking;
  internal static ConfigEntry<float> VoiceGain,TalkingPlayersRange,EnemiesRange,ItemsRange,SpeechPauseHold;
  internal static ConfigEntry<Key> VeilKey;
  /// <summary>
  /// Maps a network client id to that client's last known veil flag. It is filled from local
  /// toggles and from received messages, and cleared whenever the session ends or the
  /// NetworkManager instance changes.
  /// </summary>
  internal static readonly Dictionary<ulong,bool> Veils=new Dictionary<ulong,bool>();
   NetworkManager manager;
   Harmony harmony;
   /// <summary>
   /// Unscaled time of the next broadcast; setting it to zero forces a send on the next Update.
   /// </summary>
   float nextBroadcast;
   /// <summary>
   /// The local flag starts true and is reset to true on every session change.
   /// </summary>
   bool veil=true;
   WeldariaVeilInput veilInput;
   /// <summary>
   /// Both ends must register this exact name, or messages are dropped unread.
   /// </summary>
   const string Message="local.weldaria.suits/veil/v1";

  void Awake(){
   EyeTracking=Config.Bind("Face","EyeTracking",true,"Eyes follow the same nearby target as head tracking.");
   HeadTracking=Config.Bind("Face","HeadTracking",true,"Smoothly look toward nearby talking players, then visible enemies or items.");
   // AcceptableValueRange makes BepInEx clamp these values, so range settings stay inside the
   // stated bounds, for example 1 to 30 metres for talking players.
   TalkingPlayersRange=Config.Bind("Attention","TalkingPlayersRange",8f,new ConfigDescription("Maximum distance in metres for a talking player.",new AcceptableValueRange<float>(1f,30f)));
   EnemiesRange=Config.Bind("Attention","EnemiesRange",6f,new ConfigDescription("Maximum distance in metres for enemy attention.",new AcceptableValueRange<float>(0f,20f)));
   ItemsRange=Config.Bind("Attention","ItemsRange",3f,new ConfigDescription("Maximum distance in metres for nearby unheld items.",new AcceptableValueRange<float>(0f,10f)));
   SpeechPauseHold=Config.Bind("Attention","SpeechPauseHold",1.2f,new ConfigDescription("Seconds to retain a speaker through a pause.",new AcceptableValueRange<float>(0f,5f)));
   Speech=Config.Bind("Face","SpeechMouth",true,"Animate the mouth while the player speaks.");
   Blink=Config.Bind("Face","Blinking",true,"Enable natural blinking.");
   VoiceGain=Config.Bind("Face","VoiceGain",18f,"Voice amplitude sensitivity.");
   VeilKey = Config.Bind("Outfit", "VeilToggleKey", Key.F7, "Toggle the Moonlight Whispers veil.");
   // The key is bound once here before subscribing, so later setting edits only reconfigure the
   // existing input.
   BindVeilKey();
   VeilKey.SettingChanged += VeilKeyChanged;
   StartCoroutine(LoadModels());
  }

  IEnumerator LoadModels() {
   // If the embedded resource is absent, the exception ends the coroutine, so no suits are
   // registered and no patches are installed.
   bundleStream = typeof(Plugin).Assembly.GetManifestResourceStream("ZenreVex.zenrevexs");
   if (bundleStream == null) throw new InvalidOperationException("Embedded Weldaria models are missing.");
   var modelsCache = new WeldariaBundleCache();
   // The cache load is yielded, so Bundle is read only after it has finished; the cache directory
   // sits under the BepInEx cache path.
   yield return modelsCache.Load(bundleStream, Path.Combine(Paths.CachePath, "GarneNex.ZenreVex"));
   Bundle = modelsCache.Bundle;
   if (modelsCache.UsedFallback && !string.IsNullOrEmpty(modelsCache.Warning)) Logger.LogWarning(modelsCache.Warning);
   if (!Bundle) throw new InvalidOperationException("Embedded Weldaria model bundle could not load.");
   // The stocking edge is applied only to the Moonlight Whispers prefab, before the shared
   // preparation loop.
   WeldariaStockingEdge.Apply(Bundle.LoadAsset<GameObject>("Weldaria_MoonlightWhispers"));
   // Each prefab asset is changed once at load time, so every model instantiated from it later
   // starts with these edits.
   foreach(var c in new[]{"FeatheredMurmurs","MoonlightWhispers","SeashadePasSeul"}) {
    var source=Bundle.LoadAsset<GameObject>("Weldaria_"+c);
    WeldariaMaterialState.Apply(source);
    WeldariaReferenceWings.Apply(source);
    WeldariaSkinSeams.Apply(source);
    var layout=source.GetComponent<WeldariaMotionLayout>();
    // The scale is captured before Prepare so the offset builder's rootScale can follow the same
    // ratio. For example, if WorldLocalScale.x goes from 1.0 to 1.1, rootScale is multiplied by
    // 1.1.
    Vector3 before=layout.WorldLocalScale;
    WeldariaHeightScale.Prepare(source);
    source.GetComponent<ModelReplacement.AvatarBodyUpdater.OffsetBuilder>().rootScale*=layout.WorldLocalScale.x/before.x;
   }
   // Suits are registered only after every prefab has been prepared.
   ModelReplacementAPI.RegisterSuitModelReplacement("Weldaria Feathered Murmurs",typeof(FeatheredMurmurs));
   ModelReplacementAPI.RegisterSuitModelReplacement("Weldaria Moonlight Whispers",typeof(MoonlightWhispers));
   ModelReplacementAPI.RegisterSuitModelReplacement("Weldaria Seashade Pas Seul",typeof(SeashadePasSeul));
   // The Harmony id matches the plugin GUID, so UnpatchSelf in OnDestroy removes only the patches
   // installed here.
   harmony=new Harmony("local.weldaria.suits");
   MaskedAppearanceCompatibility.Install(harmony);
   ZenreVexAvailability.Install(harmony);
   WeldariaLightingControl.Install(harmony);
   WeldariaFootAlignmentPatch.Install(harmony);
   WeldariaPlayerHeight.Install(harmony);
   Logger.LogInfo("Registered three Weldaria Dan suits. Unified body-face toon build.");
  }

  void VeilKeyChanged(object sender, EventArgs e) => BindVeilKey();
  /// <summary>
  /// The input object is created on the first call only; later key changes call Configure on the
  /// same instance.
  /// </summary>
  void BindVeilKey() { veilInput ??= new WeldariaVeilInput(OnVeilPressed); veilInput.Configure(VeilKey.Value); }
  void OnVeilPressed() {
   var net=NetworkManager.Singleton;
   var player=StartOfRound.Instance?StartOfRound.Instance.localPlayerController:null;
   // Toggles are ignored outside a live session, or while the local player is dead, not
   // player-controlled or using the terminal.
   if(!net||!net.IsListening||!player||!player.isPlayerControlled||player.isPlayerDead||player.inTerminalMenu)return;
   // Zeroing nextBroadcast makes Update send the new value on the next frame instead of waiting up
   // to three seconds.
   veil=!veil;Veils[net.LocalClientId]=veil;nextBroadcast=0;Logger.LogInfo("Weldaria veil "+(veil?"on":"off"));
  }

  void OnDestroy(){VeilKey.SettingChanged-=VeilKeyChanged;veilInput?.Dispose();WeldariaPlayerHeight.RestoreAll();harmony?.UnpatchSelf();if(manager)manager.CustomMessagingManager?.UnregisterNamedMessageHandler(Message);}

  void Update() {
   var net=NetworkManager.Singleton;
   // With no listening session, all veil state is reset, so each new session starts with the veil
   // on and an empty map.
   if(!net||!net.IsListening){manager=null;Veils.Clear();veil=true;return;}
   // A different NetworkManager instance counts as a new session: the state is cleared and the
   // handler registered on that manager's messaging object.
   if(manager!=net){manager=net;Veils.Clear();veil=true;manager.CustomMessagingManager.RegisterNamedMessageHandler(Message,Receive);nextBroadcast=0;}
   // Rebroadcasting every three seconds of unscaled time lets late joiners catch up. The local
   // entry is written too, so lookups of the local id also find the value.
   if(Time.unscaledTime>=nextBroadcast){nextBroadcast=Time.unscaledTime+3;Veils[manager.LocalClientId]=veil;Send(manager.LocalClientId,veil);}
  }

  void Send(ulong owner,bool value){
   if(!manager||!manager.IsListening)return;
   // Nine bytes: an 8-byte ulong client id followed by a one-byte flag.
   using(var writer=new FastBufferWriter(9,Allocator.Temp)){
    writer.WriteValueSafe(owner);
    writer.WriteValueSafe((byte)(value?1:0));
    // The host sends to every connected client except itself; a client sends only to the server,
    // which relays it.
    if(manager.IsServer){
     var clients=manager.ConnectedClientsIds.Where(i=>i!=NetworkManager.ServerClientId).ToArray();
     if(clients.Length>0)manager.CustomMessagingManager.SendNamedMessage(Message,clients,writer,NetworkDelivery.Reliable);
    }else manager.CustomMessagingManager.SendNamedMessage(Message,NetworkManager.ServerClientId,writer,NetworkDelivery.Reliable);
   }
  }

  void Receive(ulong sender,FastBufferReader reader) {
   // Payloads shorter than nine bytes are ignored, as is anything that arrives after the manager
   // was dropped.
   if(!reader.TryBeginRead(9)||!manager)return;
   reader.ReadValueSafe(out ulong client);
   reader.ReadValueSafe(out byte value);
   // Only 0 and 1 are accepted as flag bytes.
   if(value>1)return;
   if(manager.IsServer){
    // The server drops messages claiming its own id or a client id other than the sender's, so
    // each client can set only its own flag. Accepted values are stored and then relayed to all
    // non-host clients, the sender included.
    if(sender==NetworkManager.ServerClientId||client!=sender)return;
    Veils[client]=value!=0;Send(client,value!=0);
   }else if(sender==NetworkManager.ServerClientId)Veils[client]=value!=0;
  }
 }

 /// <summary>
 /// Shared base for the three suits; each subclass only names its prefab in the bundle.
 /// </summary>
 public abstract class WeldariaBody : BodyReplacementBase {
  protected abstract string Asset { get; }
  protected override GameObject LoadAssetsAndReturnModel() { return Plugin.Bundle.LoadAsset<GameObject>(Asset); }
  protected override void AddModelScripts() {
   NaturalEyeSockets.Ensure(replacementModel);
   replacementModel.GetComponent<WeldariaWingRestPose>()?.Ensure();
   WeldariaMaterialState.Apply(replacementModel);
   WeldariaMotionLayout.ApplyWorldScale(replacementModel);
   replacementModel.AddComponent<WeldariaTransparentCamera>();
   // Player is assigned right after AddComponent, which is before Start runs, so the face and
   // tracking components see it in their Start methods.
   replacementModel.AddComponent<WeldariaToonFrame>(); replacementModel.AddComponent<WeldariaVeil>().Player=controller;
   replacementModel.AddComponent<WeldariaHeadTracking>().Player=controller;replacementModel.AddComponent<WeldariaFace>().Player=controller;
   replacementModel.AddComponent<WeldariaSecondaryMotion>();
   replacementModel.AddComponent<WeldariaChainMotion>();
   replacementModel.AddComponent<WeldariaGarmentFit>();
   replacementModel.AddComponent<WeldariaInkOutline>();
   replacementModel.AddComponent<WeldariaRenderDiagnostics>();
   replacementModel.AddComponent<WeldariaRuntimeMotionAudit>();
   // Attaches last, after the scale and every motion component are on the model.
   WeldariaPlayerHeight.Attach(controller, this, replacementModel);
  }
 }
 public class FeatheredMurmurs:WeldariaBody{protected override string Asset=>"Weldaria_FeatheredMurmurs";}
 public class MoonlightWhispers:WeldariaBody{protected override string Asset=>"Weldaria_MoonlightWhispers";}
 public class SeashadePasSeul:WeldariaBody{protected override string Asset=>"Weldaria_SeashadePasSeul";}

 /// <summary>
 /// Execution order 250 places this LateUpdate after default-order scripts and before
 /// WeldariaSecondaryMotion at 300.
 /// </summary>
 [DefaultExecutionOrder(250)]
 public class WeldariaFace : MonoBehaviour {
  public PlayerControllerB Player;
  /// <summary>
  /// mouth, round and blink are blend shape indexes, with -1 meaning absent, which Weight ignores.
  /// open is the smoothed mouth opening, x and y the smoothed eye offset, and nextResolve throttles
  /// voice lookups.
  /// </summary>
  SkinnedMeshRenderer face;Transform head,leftEye,rightEye;int mouth=-1,round=-1,blink=-1;Quaternion leftRest,rightRest;float open,x,y,nextBlink,blinkStarted=-10,nextResolve;
  WeldariaHeadTracking tracking;object voice;object comms;
  const System.Reflection.BindingFlags Flags=System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic;
  /// <summary>
  /// A cache of members for each type and name. Missing members are cached as null, so they are not
  /// searched again.
  /// </summary>
  static readonly Dictionary<Type,Dictionary<string,System.Reflection.MemberInfo>> Members=new Dictionary<Type,Dictionary<string,System.Reflection.MemberInfo>>();
  /// <summary>
  /// Returns null for a null object, a missing member or any exception while getting the value;
  /// fields are tried before properties.
  /// </summary>
  internal static object Read(object o,string name){if(o==null)return null;var t=o.GetType();Dictionary<string,System.Reflection.MemberInfo> cache;if(!Members.TryGetValue(t,out cache)){cache=new Dictionary<string,System.Reflection.MemberInfo>();Members.Add(t,cache);}System.Reflection.MemberInfo m;if(!cache.TryGetValue(name,out m)){m=(System.Reflection.MemberInfo)t.GetField(name,Flags)??t.GetProperty(name,Flags);cache[name]=m;}try{return m is System.Reflection.FieldInfo f?f.GetValue(o):m is System.Reflection.PropertyInfo p?p.GetValue(o,null):null;}catch{return null;}}
  /// <summary>
  /// Matches an exact name or a name ending in a dot plus that name, and returns the first such
  /// index or -1.
  /// </summary>
  int Key(string n){for(int i=0;i<face.sharedMesh.blendShapeCount;i++){string s=face.sharedMesh.GetBlendShapeName(i);if(s==n||s.EndsWith("."+n))return i;}return -1;}

  void Start(){
   // The face mesh is the first skinned renderer with a blend shape ending in Fac_Eye_Close;
   // without one, the component disables itself.
   face=GetComponentsInChildren<SkinnedMeshRenderer>().FirstOrDefault(r=>r.sharedMesh&&Enumerable.Range(0,r.sharedMesh.blendShapeCount).Any(k=>r.sharedMesh.GetBlendShapeName(k).EndsWith("Fac_Eye_Close")));
   if(!face){enabled=false;return;}var trs=GetComponentsInChildren<Transform>();head=trs.FirstOrDefault(t=>t.name=="head.x");leftEye=trs.FirstOrDefault(t=>t.name=="Skn_L_Eye");rightEye=trs.FirstOrDefault(t=>t.name=="Skn_R_Eye");tracking=GetComponent<WeldariaHeadTracking>();
   if(leftEye)leftRest=leftEye.localRotation;if(rightEye)rightRest=rightEye.localRotation;
   // The integer Random.Range excludes its maximum, so the first blink comes after 2, 3 or 4
   // seconds.
   mouth=Key("Fac_Mth_AaTalk");round=Key("Fac_Mth_UuOo");blink=Key("Fac_Eye_Close");nextBlink=Time.time+UnityEngine.Random.Range(2,5);
  }

  /// <summary>
  /// First tries the player's voicePlayerState member. Failing that, it finds the DissonanceComms
  /// type in any loaded assembly, picks the local player name for the owner or voicePlayerName
  /// otherwise, and calls FindPlayer. A null result is retried on the next one-second tick.
  /// </summary>
  void Resolve(){voice=Read(Player,"voicePlayerState");if(voice!=null)return;var type=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetType("Dissonance.DissonanceComms",false)).FirstOrDefault(v=>v!=null);if(type==null)return;if(comms==null)comms=FindObjectOfType(type);if(comms==null)return;var name=Player.IsOwner?Read(comms,"LocalPlayerName") as string:Read(Player,"voicePlayerName") as string;if(!string.IsNullOrEmpty(name))try{voice=type.GetMethod("FindPlayer",new[]{typeof(string)})?.Invoke(comms,new object[]{name});}catch{voice=null;}}
  void Weight(int k,float w){if(k>=0)face.SetBlendShapeWeight(k,Mathf.Clamp(w,0,100));}
  /// <summary>
  /// Eye directions use the head tracker's look basis once it is ready, otherwise the model's own
  /// axes.
  /// </summary>
  Vector3 EyeUp=>tracking&&tracking.Ready?tracking.LookUp:transform.up;
  Vector3 EyeForward=>tracking&&tracking.Ready?tracking.LookForward:transform.forward;
  void Eye(Transform eye,Quaternion rest){if(!eye||!head)return;NaturalEyeMath.Apply(eye,rest,EyeForward,EyeUp,new Vector2(x,y));}
  void LateUpdate() {
   if(!Player||!face)return;float target=0f;
   // The mouth target is amplitude times gain, clamped to 0..1; for example, amplitude 0.03 at
   // gain 18 gives 0.54.
   if(Plugin.Speech.Value&&!Player.isPlayerDead){if(Time.time>=nextResolve){Resolve();nextResolve=Time.time+1;}if(Read(voice,"IsSpeaking") is bool s&&s&&Read(voice,"Amplitude") is float a)target=Mathf.Clamp01(a*Plugin.VoiceGain.Value);}
   // The mouth opens at rate 24 and closes at rate 12. o blends toward the rounded shape: fully
   // round at open 0.15 or below, fully open-talk at 0.75 or above. At open 0.45, o is 0.5, giving
   // weights of about 16.9 and 14.6.
   open=Mathf.Lerp(open,target,1-Mathf.Exp(-Time.deltaTime*(target>open?24:12)));float o=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.15f,.75f,open));
   Weight(mouth,open*(1-o)*75);Weight(round,open*o*65);
   // With no attention target, or when dead, the target is zero, so Smooth eases the eyes back to
   // centre.
   float tx=0,ty=0;if(Plugin.EyeTracking.Value&&tracking&&tracking.HasAttentionTarget&&!Player.isPlayerDead){var att=NaturalEyeMath.Target(tracking.AttentionDirection,EyeForward,EyeUp);tx=att.x;ty=att.y;}
   var smoothed=NaturalEyeMath.Smooth(new Vector2(x,y),new Vector2(tx,ty),Time.deltaTime);x=smoothed.x;y=smoothed.y;
   Eye(leftEye,leftRest);Eye(rightEye,rightRest);
   if(Time.time>=nextBlink){blinkStarted=Time.time;nextBlink=Time.time+UnityEngine.Random.Range(2.5f,6);}
   // A blink is a half sine over 0.18 seconds that peaks at 100 at 0.09 seconds. blinkStarted
   // starts at -10 so nothing shows at spawn, and the schedule keeps running while blinking is
   // turned off.
   float t=Time.time-blinkStarted;Weight(blink,Plugin.Blink.Value&&t<.18f?Mathf.Sin(t/.18f*Mathf.PI)*100:0);
  }
  /// <summary>
  /// Clears the three shapes and restores the eyes' rest rotations.
  /// </summary>
  void OnDisable(){if(face){Weight(mouth,0);Weight(round,0);Weight(blink,0);}if(leftEye)leftEye.localRotation=leftRest;if(rightEye)rightEye.localRotation=rightRest;}
 }

 public static class ZenreVexAvailability {
  /// <summary>
  /// These must equal the names passed to RegisterSuitModelReplacement; Ensure compares them
  /// case-insensitively.
  /// </summary>
  public static readonly string[] Names={"Weldaria Feathered Murmurs","Weldaria Moonlight Whispers","Weldaria Seashade Pas Seul"};

  public static void Install(Harmony harmony) {
    // A low-priority prefix, ordered after and before the listed Harmony ids, so the list is
    // filled before those patches read it.
    var patch=new HarmonyMethod(typeof(ZenreVexAvailability),nameof(BeforeStart));patch.priority=Priority.Low;
    patch.after=new[]{"x753.More_Suits"};patch.before=new[]{"com.github.darmuh.suitsTerminal","darmuh.suitsTerminal","TooManySuits"};
    harmony.Patch(AccessTools.Method(typeof(StartOfRound),"Start"),prefix:patch);
   }

  static void BeforeStart(StartOfRound __instance) {
   // Errors are logged and swallowed, so StartOfRound.Start still runs.
   try{var added=Ensure(__instance.unlockablesList.unlockables);Debug.Log("[ZZZ Weldaria] Suit list ready: three Weldaria suits available; added "+added+" missing variants.");}
   catch(Exception error){Debug.LogError("[ZZZ Weldaria] Could not add suits to the game list: "+error);}
  }

  public static int Ensure(List<UnlockableItem> suits) {
   if(suits==null)throw new ArgumentNullException(nameof(suits));
   var missing=Names.Where(name=>!suits.Any(s=>s!=null&&string.Equals(s.unlockableName,name,StringComparison.OrdinalIgnoreCase))).ToArray();
   if(missing.Length==0)return 0;
   // The template is the first non-null, already-unlocked entry with a suit material whose type is
   // not 753; without one, nothing is added.
   var source=suits.FirstOrDefault(s=>s!=null&&s.suitMaterial!=null&&s.alreadyUnlocked&&s.unlockableType!=753)??throw new InvalidOperationException("The default unlocked suit material is unavailable.");
   // One JSON snapshot of the template is reused, so each new entry is a separate object
   // deserialised from the same fields.
   var json=JsonUtility.ToJson(source);
   foreach(var name in missing) {
    var item=JsonUtility.FromJson<UnlockableItem>(json);
    var color=name.Contains("Moonlight")?new Color(.2f,.15f,.32f,1):name.Contains("Seashade")?new Color(.75f,.62f,.87f,1):new Color(.94f,.8f,.9f,1);
    // A 2x2 solid-colour texture; Apply with makeNoLongerReadable true drops its CPU copy.
    var texture=new Texture2D(2,2,TextureFormat.RGBA32,false){name=name+" suit texture"};texture.SetPixels(new[]{color,color,color,color});texture.Apply(false,true);
    item.suitMaterial=new Material(source.suitMaterial){name=name+" suit material",mainTexture=texture};
    item.unlockableName=name;item.alreadyUnlocked=true;item.hasBeenUnlockedByPlayer=true;item.hasBeenMoved=false;item.placedPosition=Vector3.zero;item.placedRotation=Vector3.zero;
    // A type-753 slot is replaced if one exists. The copy keeps the template's non-753 type, so
    // the next missing name finds the next such slot or is appended.
    var index=suits.FindIndex(s=>s!=null&&s.unlockableType==753);
    if(index>=0)suits[index]=item;else suits.Add(item);
   }
   return missing.Length;
  }
 }
}
