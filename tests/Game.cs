using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using SavingGrace;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

// The plug-in patches the game once per process, so the tests share one load and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SavingGrace.Tests
{
    /// <summary>The game's part for the tests: BepInEx's load, once per run, and a new round on
    /// one machine (host or client) for each test.</summary>
    internal static class Game
    {
        public const string Request = "SavingGrace_Request", Release = "SavingGrace_Release",
            Hello = "SavingGrace_Hello", Welcome = "SavingGrace_Welcome";

        /// <summary>What the plug-in and the game printed.</summary>
        public static readonly StringWriter Log = new StringWriter();

        /// <summary>What the load printed.</summary>
        public static readonly string LoadLog;

        public static NetworkManager Network;
        public static StartOfRound Round;
        public static PlayerControllerB[] Players;
        public static PlayerControllerB Local;
        public static HUDManager Hud;

        static Game()
        {
            Console.SetOut(Log);
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            LoadLog = Log.ToString();
        }

        /// <summary>A new round with two players on a landed ship: player 0 is the host's, player 1
        /// client 1's; this machine hosts, or is client 1. The local player connects.</summary>
        public static void NewRound(bool host = true)
        {
            EngineLoop.UnloadScene();
            EngineLoop.Step();
            Plugin.PressesRequired.Value = 25;
            Plugin.UsesPerRound.Value = 2;
            Plugin.StunSeconds.Value = 5f;
            Plugin.DecayPerSecond.Value = 0f;
            Plugin.SoundVolume.Value = 0.7f;
            Plugin.RequireModForAllPlayers.Value = true;

            Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            if (host) Network.StartHost(); else Network.StartClient(1);
            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Players = Enumerable.Range(0, 2).Select(i =>
            {
                var p = new GameObject("Player" + i).AddComponent<PlayerControllerB>();
                p.playerClientId = p.actualClientId = (ulong)i;
                return p;
            }).ToArray();
            Round.allPlayerScripts = Players;
            Local = Players[host ? 0 : 1];
            Local.ConnectClientToPlayerObject();
            new GameObject("RoundManager").AddComponent<RoundManager>().FinishGeneratingNewLevelClientRpc();
            Round.shipHasLanded = true;
            Hud = new GameObject("HUDManager").AddComponent<HUDManager>();
            Hud.HUDContainer = new GameObject("HUDContainer", typeof(RectTransform));
            Log.GetStringBuilder().Clear();
        }

        /// <summary>A keeper that is spawned and has started, with eat, grab and stun parameters
        /// and a stun state.</summary>
        public static ForestGiantAI Keeper()
        {
            var go = new GameObject("ForestGiant", typeof(NetworkObject), typeof(ForestGiantAI), typeof(Animator));
            go.GetComponent<NetworkObject>().Spawn();
            var keeper = go.GetComponent<ForestGiantAI>();
            keeper.creatureAnimator = go.GetComponent<Animator>();
            keeper.creatureAnimator.parameters = new[]
            {
                new AnimatorControllerParameter { name = "inEatingAnimation", type = AnimatorControllerParameterType.Bool },
                new AnimatorControllerParameter { name = "GrabPlayer", type = AnimatorControllerParameterType.Trigger },
                new AnimatorControllerParameter { name = "stunned", type = AnimatorControllerParameterType.Bool },
            };
            keeper.creatureAnimator.States.AddRange(new[] { "Walk", "Stunned" });
            EngineLoop.Step();
            return keeper;
        }

        /// <summary>The keeper grabs the player and starts eating them: they die in 3 s.</summary>
        public static void Grab(ForestGiantAI keeper, PlayerControllerB player)
        {
            keeper.inSpecialAnimationWithPlayer = player;
            keeper.inEatingPlayerAnimation = true;
            player.inSpecialInteractAnimation = true;
            player.inAnimationWithEnemy = keeper;
            keeper.creatureAnimator.SetBool("inEatingAnimation", true);
            keeper.creatureAnimator.SetTrigger("GrabPlayer");
            keeper.eatPlayerCoroutine = keeper.StartCoroutine(Eat(player));
        }

        private static IEnumerator Eat(PlayerControllerB player)
        {
            for (float end = Time.time + 3f; Time.time < end;)
                yield return null;
            player.isPlayerDead = true;
        }

        public static void Press(int times)
        {
            for (int i = 0; i < times; i++)
            {
                Keyboard.current.spaceKey.Press();
                EngineLoop.Step();
            }
        }

        public static Transform Bar => Hud.HUDContainer.transform.Find("SavingGraceBar");
        public static bool BarShown => Bar != null && Bar.gameObject.activeSelf;
        public static float Fill => Bar.Find("Fill").GetComponent<Image>().fillAmount;

        public static List<SentMessage> Sent(string name)
            => Network.CustomMessagingManager.Sent.Where(m => m.Name == name).ToList();

        /// <summary>A message from another machine, written as Netcode would.</summary>
        public static void Receive(string name, ulong sender, params object[] values)
            => Assert.True(Network.CustomMessagingManager.Receive(name, sender, Bytes(values)), "no handler for " + name);

        /// <summary>The message went to that machine (null: everyone) with these values.</summary>
        public static void AssertMessage(SentMessage message, ulong? to, params object[] values)
        {
            Assert.Equal(to, message.To);
            Assert.Equal(Bytes(values), message.Bytes);
        }

        public static byte[] Bytes(params object[] values)
            => values.SelectMany(v => v switch
            {
                int i => BitConverter.GetBytes(i),
                ulong u => BitConverter.GetBytes(u),
                float f => BitConverter.GetBytes(f),
                _ => throw new ArgumentException("not a message value: " + v),
            }).ToArray();
    }
}
