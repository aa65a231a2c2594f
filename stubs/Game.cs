// Stand-in for the host game's classes that the plug-in touches, written from the plug-in's own
// calls: the fields it reads and writes as plain state, and the methods it calls or patches
// (patched ones are NoInlining so the patches hold) with bodies as plain as their callers imply.
using System;
using System.Runtime.CompilerServices;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerDead;
        public ulong playerClientId;
        public ulong actualClientId;
        public bool inSpecialInteractAnimation;
        public EnemyAI inAnimationWithEnemy;

        /// <summary>Called once this machine's player object is connected: it becomes the
        /// round's local player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject()
        {
            if (StartOfRound.Instance != null)
                StartOfRound.Instance.localPlayerController = this;
        }
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public bool shipHasLanded;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];

    private void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    /// <summary>Tells every machine that the next level has been built.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingNewLevelClientRpc() { }
}

public class EnemyAI : NetworkBehaviour
{
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public Animator creatureAnimator;

    /// <summary>How long the last stun lasts (0: not stunned) and who caused it.</summary>
    public float StunSeconds { get; private set; }
    public PlayerControllerB StunnedBy { get; private set; }

    public virtual void Start() { }

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        StunSeconds = setToStunned ? setToStunTime : 0f;
        StunnedBy = setToStunned ? setStunnedByPlayer : null;
    }
}

public class ForestGiantAI : EnemyAI
{
    public Coroutine eatPlayerCoroutine;
    public bool inEatingPlayerAnimation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start() => base.Start();
}

public class GameNetworkManager : MonoBehaviour
{
    /// <summary>The game's own join data: what a client sends and what the host accepts.</summary>
    public const string JoinData = "1.0";

    public static GameNetworkManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
        NetworkManager.Singleton.ConnectionApprovalCallback = ConnectionApproval;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetConnectionDataBeforeConnecting()
        => NetworkManager.Singleton.NetworkConfig.ConnectionData = Encoding.ASCII.GetBytes(JoinData);

    /// <summary>Approves a joiner whose data is exactly the game's join data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectionApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        response.Approved = request.Payload != null && Encoding.ASCII.GetString(request.Payload) == JoinData;
        response.CreatePlayerObject = response.Approved;
    }

    /// <summary>Leaves the lobby and goes back to the main menu.</summary>
    public void Disconnect()
    {
        if (NetworkManager.Singleton != null)
            NetworkManager.Singleton.Shutdown();
        new GameObject("MenuManager").AddComponent<MenuManager>();
    }
}

public class MenuManager : MonoBehaviour
{
    /// <summary>The pop-up on screen and its button.</summary>
    public string Notification { get; private set; }
    public string NotificationButton { get; private set; }

    public void DisplayMenuNotification(string notificationText, string buttonText)
    {
        Notification = notificationText;
        NotificationButton = buttonText;
        Console.WriteLine("[menu] " + notificationText + " " + buttonText);
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    public GameObject HUDContainer;
    public Image[] itemSlotIconFrames = new Image[0];

    private void Awake() => Instance = this;
}
