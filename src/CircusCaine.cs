/*
 * Spawns a harmless walker that follows a route through the interior on each visit and keeps its
 * position matched on every peer. The host derives a speed from a live player and an epoch from
 * server time, then sends seed, speed and epoch to everyone. A client that has not received them
 * asks the host once per second. Each Tick samples the route at the time elapsed since the epoch,
 * places and turns the model, checks nearby inside players for line of sight, and lets the
 * encounter object switch the looping voice on or off.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
namespace CircusLabyrinth {
internal static class CircusCaine {
private const string StateMessage = "SylaRa.Circus.CaineState";
private const string RequestMessage = "SylaRa.Circus.CaineRequest";
private static Transform root;
private static AudioSource source;
private static AudioClip clip;
private static CircusCaineRoute route;
private static NetworkManager registered;
private static int seed;
private static float speed;
private static float nextRequest, nextSense;
private static double epoch;
private static bool ready;
private static CircusCaineEncounter encounter = new CircusCaineEncounter();
internal static void Initialize(MonoBehaviour runtime, string directory) {
// The main voice file is preferred, with the effects copy as a fallback; Load logs a warning if
// neither file exists.
string intended=Path.Combine(directory,"audio","caine-encounter.wav");
runtime.StartCoroutine(Load(File.Exists(intended)?intended:Path.Combine(directory,"audio","effects","caine-encounter-fallback.wav")));
}
private static IEnumerator Load(string file) {
if(!File.Exists(file)) {CircusPlugin.Log.LogWarning("CIRCUS_CAINE_AUDIO_MISSING " + file);yield break;}
// The local path is turned into a file URI so UnityWebRequest can read it; on failure the clip
// stays unset.
using(var request=UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(new System.Uri(file).AbsoluteUri,AudioType.WAV)) {
yield return request.SendWebRequest();
if(request.result==UnityEngine.Networking.UnityWebRequest.Result.Success)
clip=SylaRa.Audio.ProtectedAudio.Own(UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request),"Caine.Voice");
else CircusPlugin.Log.LogWarning("CIRCUS_CAINE_AUDIO_FAILED " + request.error);
}
}
internal static void BeginVisit() {
// Tearing down first lets BeginVisit run again without leaving a second model or handler set
// behind.
EndVisit();
if(CircusPlugin.Stack==null || CircusPlugin.MazeRoot==null) return;
seed=CircusPlugin.Layout.Seed;
route=new CircusCaineRoute(CircusPlugin.Stack);
encounter=new CircusCaineEncounter();
root=new GameObject("Caine_InteriorRunner").transform; root.SetParent(CircusPlugin.MazeRoot.transform,false);
// Without a model the root is destroyed and left null, so Tick, ReceiveState and ReceiveRequest
// all return early for this visit.
if(!CircusCharacterAssets.CreateCaine(root,CircusCaineRoute.Height)) {Object.Destroy(root.gameObject);root=null;CircusPlugin.Log.LogError("CIRCUS_CAINE_MODEL_MISSING");return;}
CircusHarmlessMob.Attach(root,true,CircusCaineRoute.Height,CircusCaineRoute.BodyRadius);
root.Find("CircusMobScanNode").GetComponent<ScanNodeProperties>().subText="Caine";
source=root.gameObject.AddComponent<AudioSource>(); source.playOnAwake=false; source.loop=true; source.spatialBlend=1; source.dopplerLevel=0; source.rolloffMode=AudioRolloffMode.Linear; source.minDistance=3f; source.maxDistance=28f; source.volume=0.5f; source.priority=100;
// The model stays hidden until the timing is known; Tick activates it on its first ready frame.
root.gameObject.SetActive(false);
Register(NetworkManager.Singleton);
var network=NetworkManager.Singleton;
// The host, or offline play, decides the timing here; clients leave ready false and wait for
// ReceiveState.
if(!(network!=null && network.IsListening) || network.IsServer) {
float playerSpeed=4.6f;
// Uses the movementSpeed of the first controlled, living player, or 4.6 if there is none.
if(StartOfRound.Instance!=null) foreach(var candidate in StartOfRound.Instance.allPlayerScripts) if(candidate!=null && candidate.isPlayerControlled && !candidate.isPlayerDead) {playerSpeed=candidate.movementSpeed;break;}
speed=CircusCaineRoute.SpeedFromPlayer(playerSpeed);
// Server time gives all peers the same clock; offline, Time.time is used instead.
epoch=network!=null&&network.IsListening?network.ServerTime.Time:Time.time;
ready=true;
Send();
}
CircusPlugin.Log.LogInfo($"CIRCUS_CAINE_READY height={CircusCaineRoute.Height} floors={CircusPlugin.Stack.Count} covered={string.Join(",",route.CoveredCells)} points={route.Points.Length} speed={(ready?speed.ToString():"awaiting host")} harmless=True chase=False");
}
private static void Register(NetworkManager net) {
if(registered==net || net==null || net.CustomMessagingManager==null) return;
Unregister();registered=net;
net.CustomMessagingManager.RegisterNamedMessageHandler(StateMessage,ReceiveState);
net.CustomMessagingManager.RegisterNamedMessageHandler(RequestMessage,ReceiveRequest);
}
private static void ReceiveState(ulong sender,FastBufferReader reader) {
// State is taken only from the server, and only once per visit, because ready blocks any later
// copies.
if(sender!=NetworkManager.ServerClientId || !CircusPlugin.Active || root==null || ready) return;
reader.ReadValueSafe(out int candidateSeed);reader.ReadValueSafe(out float candidateSpeed);reader.ReadValueSafe(out double candidateEpoch);
// State for a different layout seed is dropped, as are speeds outside 0.9 to 54 and epochs that
// are negative or not finite.
if(candidateSeed!=seed || float.IsNaN(candidateSpeed) || float.IsInfinity(candidateSpeed) || candidateSpeed<0.9f || candidateSpeed>54f || double.IsNaN(candidateEpoch) || double.IsInfinity(candidateEpoch) || candidateEpoch<0) return;
speed=candidateSpeed;epoch=candidateEpoch;ready=true;
}
private static void ReceiveRequest(ulong sender,FastBufferReader reader) {
if(registered==null || !registered.IsServer || !CircusPlugin.Active || !ready || root==null) return;
// The host answers only requests for its current seed, and sends the state back to that client
// alone.
reader.ReadValueSafe(out int candidate);if(candidate==seed) Send(sender);
}
private static void Send(ulong? recipient=null) {
if(registered==null || !registered.IsListening || !registered.IsServer || !ready) return;
// The write order seed, speed, epoch must match the read order in ReceiveState; together the three
// values take 16 bytes of the 24-byte buffer.
using(var writer=new FastBufferWriter(24,Unity.Collections.Allocator.Temp)) {writer.WriteValueSafe(in seed);writer.WriteValueSafe(in speed);writer.WriteValueSafe(in epoch);
if(recipient.HasValue) registered.CustomMessagingManager.SendNamedMessage(StateMessage,recipient.Value,writer,NetworkDelivery.ReliableSequenced);
else registered.CustomMessagingManager.SendNamedMessageToAll(StateMessage,writer,NetworkDelivery.ReliableSequenced);
}
}
internal static void Tick(double clock) {
if(!CircusPlugin.Active || root==null || route==null) return;
Register(NetworkManager.Singleton);
if(!ready) {
// While waiting, the client asks again at most once per unscaled second.
if(registered!=null && registered.IsListening && Time.unscaledTime>=nextRequest){nextRequest=Time.unscaledTime+1f;using(var writer=new FastBufferWriter(sizeof(int),Unity.Collections.Allocator.Temp)) {writer.WriteValueSafe(in seed);registered.CustomMessagingManager.SendNamedMessage(RequestMessage,NetworkManager.ServerClientId,writer,NetworkDelivery.ReliableSequenced);}}
return;
}
// Elapsed time is clamped at zero, so a peer whose clock is behind the epoch samples the start of
// the route.
var pose=route.Sample(System.Math.Max(0,clock-epoch),speed);
root.localPosition=pose.Position;
// Yaw comes from the negated direction; for example, direction (0,0,1) gives atan2(0,-1), which is
// 180 degrees.
root.localRotation=Quaternion.Euler(0,Mathf.Atan2(-pose.Direction.x,-pose.Direction.z)*Mathf.Rad2Deg,0);
if(!root.gameObject.activeSelf) root.gameObject.SetActive(true);
SylaRa.Audio.ProtectedAudio.Bind(source,clip);
var local=GameNetworkManager.Instance!=null?GameNetworkManager.Instance.localPlayerController:null;
bool playerInside=local!=null&&local.isInsideFactory&&!local.isPlayerDead,visible=false;
// Sensing runs at most every 0.1 s and only while the local player is alive and inside; on other
// frames visible stays false.
if(playerInside && Time.unscaledTime>=nextSense) { nextSense=Time.unscaledTime+0.1f;
foreach(var candidate in StartOfRound.Instance.allPlayerScripts) {
if(candidate==null || !candidate.isPlayerControlled || candidate.isPlayerDead || !candidate.isInsideFactory) continue;
var delta=candidate.transform.position-root.position;
// Only players within 2.5 units of height and 6 units of distance (36 squared) are tested.
if(Mathf.Abs(delta.y)>2.5f || delta.sqrMagnitude>36f) continue;
Vector3 eye=candidate.gameplayCamera!=null?candidate.gameplayCamera.transform.position:candidate.transform.position+Vector3.up*1.5f;
// The ray runs from three-quarters of the model's height to the player's camera and ignores
// triggers; any hit means the player cannot see it.
if(!Physics.Linecast(root.position+Vector3.up*(CircusCaineRoute.Height*.75f),eye,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore)) { visible=true;break;}
}
}
bool audible=encounter.Tick(clock,playerInside,visible);
// Play is called only when the source is not already playing, so the loop is not restarted every
// frame.
if(audible) { if(source.clip!=null && !source.isPlaying) SylaRa.Audio.ProtectedAudio.Play(source,clip); }
else if(source.isPlaying) source.Stop();
}
internal static void EndVisit() {
if(source!=null)source.Stop();
if(root!=null)Object.Destroy(root.gameObject);
// Resetting both timers lets the next visit request state and sense players at once.
root=null;source=null;route=null;ready=false;nextRequest=nextSense=0;Unregister();CircusCharacterAssets.ForgetCaine();
}
private static void Unregister() { if(registered!=null && registered.CustomMessagingManager!=null){registered.CustomMessagingManager.UnregisterNamedMessageHandler(StateMessage);registered.CustomMessagingManager.UnregisterNamedMessageHandler(RequestMessage);}registered=null; }
/// <summary>
/// The clip is kept across visits and is destroyed only here.
/// </summary>
internal static void Dispose() { EndVisit();if(clip!=null)Object.Destroy(clip);clip=null; }
}
}
