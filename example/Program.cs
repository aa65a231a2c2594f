// The start: plays the game's part around the plug-in on the stand-ins. It loads the plug-in as
// BepInEx does, hosts a round on a landed ship, lets a Forest Keeper grab the host's player, and
// presses space until the player breaks free.
using System;
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using SavingGrace;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// BepInEx loads the plug-in.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// The game hosts a lobby; the local player (index 0) connects, the level is built, the ship lands.
var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
// Must follow the NetworkManager, because GameNetworkManager's Awake runs inside AddComponent and
// sets the approval callback on NetworkManager.Singleton.
new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
// Makes this machine client 0 as server and creates the CustomMessagingManager whose Sent list is
// read at the end.
network.StartHost();
// Must exist before ConnectClientToPlayerObject, which sets the local player only on an existing
// StartOfRound.Instance.
var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
var player = new GameObject("Player").AddComponent<PlayerControllerB>();
round.allPlayerScripts = new[] { player };
player.ConnectClientToPlayerObject();
new GameObject("RoundManager").AddComponent<RoundManager>().FinishGeneratingNewLevelClientRpc();
round.shipHasLanded = true;

// The HUD, with its hotbar slot frames.
var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
hud.HUDContainer = new GameObject("HUDContainer", typeof(RectTransform));
hud.itemSlotIconFrames = Enumerable.Range(0, 4).Select(i =>
{
    var frame = new GameObject("Slot" + i, typeof(RectTransform), typeof(Image));
    frame.transform.SetParent(hud.HUDContainer.transform, false);
    frame.transform.position = new Vector3(900f + 60f * i, 40f, 0f);
    return frame.GetComponent<Image>();
}).ToArray();

// A Forest Keeper starts, then grabs the player and begins to eat them.
var keeperObject = new GameObject("ForestGiant", typeof(NetworkObject), typeof(ForestGiantAI), typeof(Animator));
// Spawn ids come from a process-wide counter that starts at 1, so the keeper, spawned first, gets
// id 1.
keeperObject.GetComponent<NetworkObject>().Spawn();
var keeper = keeperObject.GetComponent<ForestGiantAI>();
var animator = keeperObject.GetComponent<Animator>();
animator.parameters = new[]
{
    new AnimatorControllerParameter { name = "inEatingAnimation", type = AnimatorControllerParameterType.Bool },
    new AnimatorControllerParameter { name = "GrabPlayer", type = AnimatorControllerParameterType.Trigger },
    new AnimatorControllerParameter { name = "stunned", type = AnimatorControllerParameterType.Bool },
    new AnimatorControllerParameter { name = "speed", type = AnimatorControllerParameterType.Float },
};
animator.runtimeAnimatorController = new RuntimeAnimatorController
{
    animationClips = new[] { new AnimationClip { name = "Walk" }, new AnimationClip { name = "Eat" } },
};
// HasState and CrossFadeInFixedTime only know the states listed here, matched by StringToHash;
// without "Eat", the cross-fade below leaves CurrentState at 0.
animator.States.AddRange(new[] { "Walk", "Eat", "Stunned" });
keeper.creatureAnimator = animator;
// One frame runs Start, then Update, on every live behaviour before the grab begins.
EngineLoop.Step();

keeper.inSpecialAnimationWithPlayer = player;
keeper.inEatingPlayerAnimation = true;
player.inSpecialInteractAnimation = true;
player.inAnimationWithEnemy = keeper;
animator.SetBool("inEatingAnimation", true);
animator.SetTrigger("GrabPlayer");
animator.CrossFadeInFixedTime(Animator.StringToHash("Eat"), 0f);
// StartCoroutine runs EatPlayer to its first yield now, which sets its deadline at the current
// time plus 3 s, about 180 frames of 1/60 s; keeping the Coroutine lets StopCoroutine end it.
keeper.eatPlayerCoroutine = keeper.StartCoroutine(EatPlayer(player, 3f));
Console.WriteLine("The Forest Keeper grabs the player; it eats them in 3 s.");

// Space every fourth frame until the player is free or eaten.
Image fill = null;
// At most 300 frames (5 s at 1/60 s), ending early once the player is dead or the keeper holds
// someone else or no one.
for (int frame = 1; frame <= 300 && keeper.inSpecialAnimationWithPlayer == player && !player.isPlayerDead; frame++)
{
    // Presses on frames 4, 8, 12 and so on; each press lasts one frame because Step clears it.
    if (frame % 4 == 0) Keyboard.current.spaceKey.Press();
    EngineLoop.Step();
    var bar = hud.HUDContainer.transform.Find("SavingGraceBar");
    // fill keeps the Image of the last bar found, so it stays null until a SavingGraceBar with a
    // Fill child appears.
    if (bar != null) fill = bar.Find("Fill").GetComponent<Image>();
    if (frame % 4 == 0 && fill != null && bar.gameObject.activeSelf)
        Console.WriteLine($"frame {frame}: space, bar {fill.fillAmount:P0}");
}
EngineLoop.Run(1f);

foreach (var message in network.CustomMessagingManager.Sent)
{
    // Each payload is read as an int, a ulong and a float, in that order, 16 bytes in all; a
    // shorter payload throws OverflowException.
    var reader = new FastBufferReader(message.Bytes);
    reader.ReadValueSafe(out int index);
    reader.ReadValueSafe(out ulong keeperId);
    reader.ReadValueSafe(out float stun);
    Console.WriteLine($"sent {message.Name} to all: player {index}, keeper {keeperId}, stun {stun} s");
}
Console.WriteLine($"player: {(player.isPlayerDead ? "dead" : "alive")}, held: {keeper.inSpecialAnimationWithPlayer != null}, " +
    $"in special animation: {player.inSpecialInteractAnimation}");
Console.WriteLine($"keeper: stunned for {keeper.StunSeconds} s, eating: {keeper.inEatingPlayerAnimation}, " +
    $"\"stunned\" {animator.GetBool("stunned")}, \"inEatingAnimation\" {animator.GetBool("inEatingAnimation")}, " +
    $"state Stunned: {animator.CurrentState == Animator.StringToHash("Stunned")}");
int escapes = network.CustomMessagingManager.Sent.Count;
Console.WriteLine($"bar shown: {hud.HUDContainer.transform.Find("SavingGraceBar").gameObject.activeSelf}; " +
    $"escapes left this round: {Plugin.UsesPerRound.Value - escapes} of {Plugin.UsesPerRound.Value} " +
    $"(another allowed: {SavingGraceNet.HasUseLeft(0)})");

static IEnumerator EatPlayer(PlayerControllerB player, float seconds)
{
    // The condition is checked once per step, so the player dies on the first frame at or past the
    // deadline, unless the coroutine was stopped first.
    for (float end = Time.time + seconds; Time.time < end;)
        yield return null;
    player.isPlayerDead = true;
    Console.WriteLine("The Forest Keeper ate the player.");
}
