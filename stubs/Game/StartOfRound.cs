// Stand-in for the game's StartOfRound (Assembly-CSharp): the round and ship singleton. Instance is
// set in Awake and in Start. It holds the players (allPlayerScripts, ClientPlayerList), the body
// prefabs (playerRagdolls, ragdollGrabbableObjectPrefab), the level and the sight masks.
// ReviveDeadPlayers brings every player back; ResetShip puts the ship back in orbit;
// RefreshPlayerVoicePlaybackObjects does nothing in the stand-in; SwitchCamera remembers the camera
// (activeCamera).
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public bool allPlayersDead;
    public bool allowLocalPlayerDeath = true;

    /// <summary>Default | Room | Colliders (layers 0, 8, 11), as the game's masks are set up.</summary>
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);
    public int collidersAndRoomMask = (1 << 8) | (1 << 11);

    public SelectableLevel currentLevel;
    public int currentLevelID;
    public int randomMapSeed;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipDoorsEnabled;
    public float timeSinceRoundStarted;
    public GameObject testRoom;

    public Transform elevatorTransform;
    public Transform notSpawnedPosition;
    public Transform propsContainer;
    public Camera spectateCamera;
    public FootstepSurface[] footstepSurfaces = new FootstepSurface[0];
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public GameObject ragdollGrabbableObjectPrefab;

    /// <summary>Stand-in only: the camera SwitchCamera last switched to.</summary>
    public Camera activeCamera;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void Update()
    {
        if (shipHasLanded)
        {
            timeSinceRoundStarted += Time.deltaTime;
        }
    }

    /// <summary>Stand-in only: allPlayersDead = no controlled player is alive.</summary>
    public void UpdatePlayersDead()
    {
        bool anyAlive = false;
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            if (p != null && p.isPlayerControlled && !p.isPlayerDead)
            {
                anyAlive = true;
            }
        }
        allPlayersDead = !anyAlive;
    }

    public void ReviveDeadPlayers()
    {
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            // A player slot nobody has joined stays empty.
            if (p == null || (!p.isPlayerDead && !p.isPlayerControlled))
            {
                continue;
            }
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.health = 100;
            p.causeOfDeath = CauseOfDeath.Unknown;
            p.isMovementHindered = 0;
            p.hinderedMultiplier = 1f;
            p.disableMoveInput = false;
            p.disableLookInput = false;
            p.inAnimationWithEnemy = null;
            p.redirectToEnemy = null;
            if (p.deadBody != null)
            {
                if (p.deadBody.grabBodyObject != null)
                {
                    Destroy(p.deadBody.grabBodyObject.gameObject);
                }
                Destroy(p.deadBody.gameObject);
                p.deadBody = null;
            }
        }
        allPlayersDead = false;
    }

    public void ResetShip()
    {
        shipHasLanded = false;
        inShipPhase = true;
        timeSinceRoundStarted = 0f;
    }

    public void SwitchCamera(Camera newCamera)
    {
        activeCamera = newCamera;
    }

    public void RefreshPlayerVoicePlaybackObjects()
    {
    }
}
