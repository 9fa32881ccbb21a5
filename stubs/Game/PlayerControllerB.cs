// Stand-in for the game's PlayerControllerB (Assembly-CSharp, namespace GameNetcodeStuff): a
// player. Plain behaviour only: each frame the owner moves a living, controlled player by
// externalForces and clears them; DamagePlayer lowers health and kills at 0; KillPlayer marks the
// player dead with its cause, no longer controlled, drops what they hold and leaves a
// DeadBodyInfo (SpawnDeadBody) and, on the host, its RagdollGrabbableObject; TeleportPlayer moves
// them; JumpToFearLevel and ShowNameBillboard remember what they were asked (fearLevel,
// nameBillboardShownAt) for a host to read; ChangeAudioListenerToObject does nothing (there is no
// audio listener).
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public int health = 100;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public CauseOfDeath causeOfDeath;
        public DeadBodyInfo deadBody;
        public int currentSuitID;

        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isSinking;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool inSpecialMenu;
        public bool disableLookInput;
        public bool disableMoveInput;
        public int isMovementHindered;
        public float hinderedMultiplier = 1f;
        public Vector3 externalForces;
        public bool overridePoisonValue;
        public float poison;
        public bool voiceMuffledByEnemy;
        public EnemyAI inAnimationWithEnemy;
        public EnemyAI redirectToEnemy;

        public bool isHoldingObject;
        public GrabbableObject currentlyHeldObjectServer;

        public Camera gameplayCamera;
        public Transform thisPlayerBody;
        public Transform playerEye;
        public Transform localVisor;
        public Transform localItemHolder;
        public Transform upperSpine;
        public Transform upperSpineLocalPoint;
        public CharacterController thisController;
        public Collider playerCollider;
        public Light nightVision;
        public AudioSource statusEffectAudio;
        public AudioSource currentVoiceChatAudioSource;
        public TextMeshProUGUI cursorTip;
        public QuickMenuManager quickMenuManager;
        public Canvas usernameCanvas;
        public CanvasGroup usernameAlpha;

        private float cameraUp;

        /// <summary>Stand-in only: the fear level JumpToFearLevel last set.</summary>
        public float fearLevel;
        /// <summary>Stand-in only: Time.time of the last ShowNameBillboard (-1: never).</summary>
        public float nameBillboardShownAt = -1f;

        private void Awake()
        {
            if (thisPlayerBody == null)
            {
                thisPlayerBody = transform;
            }
        }

        // As in the game, the owner's movement each frame moves a living, controlled player by its
        // external forces (a velocity, as the web pull adds it each frame) and then clears them.
        private void Update()
        {
            if (IsOwner && isPlayerControlled && !isPlayerDead && thisController != null)
            {
                thisController.Move(externalForces * Time.deltaTime);
                externalForces = Vector3.zero;
            }
        }

        public bool AllowPlayerDeath()
        {
            StartOfRound round = StartOfRound.Instance;
            return round == null || round.allowLocalPlayerDeath;
        }

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default(Vector3))
        {
            // There is no IsOwner check, so any instance loses health. The game's DamagePlayer
            // returns early unless it runs on the owner. hasDamageSFX, callRPC and fallDamage are
            // ignored, so no sound plays and no RPC is sent.
            if (isPlayerDead || !AllowPlayerDeath())
            {
                return;
            }
            health = Mathf.Max(0, health - damageNumber);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
            }
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0)
        {
            if (isPlayerDead || !AllowPlayerDeath())
            {
                return;
            }
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            isMovementHindered = 0;
            hinderedMultiplier = 1f;
            if (isHoldingObject || currentlyHeldObjectServer != null)
            {
                Vector3 at = transform.position;
                DropAllHeldItemsAndSync(at, at, Vector3.zero, at, Vector3.zero);
            }
            StartOfRound round = StartOfRound.Instance;
            if (spawnBody)
            {
                SpawnDeadBody((int)playerClientId, bodyVelocity, (int)causeOfDeath, this, deathAnimation);
                // As in the game, the host spawns the body's grab object with the death (not with
                // every body); it finds its body by bodyID.
                if (IsServer && round != null && round.ragdollGrabbableObjectPrefab != null)
                {
                    GameObject grab = Instantiate(round.ragdollGrabbableObjectPrefab, transform.position, Quaternion.identity, round.propsContainer);
                    grab.GetComponent<RagdollGrabbableObject>().bodyID = (int)playerClientId;
                    grab.GetComponent<NetworkObject>().Spawn(false);
                }
            }
            if (round != null)
            {
                round.UpdatePlayersDead();
            }
            if (this == GameNetworkManager.LocalPlayer() && HUDManager.Instance != null && HUDManager.Instance.gameOverAnimator != null)
            {
                HUDManager.Instance.gameOverAnimator.SetTrigger("gameOver");
            }
        }

        /// <summary>
        /// Leaves a body: an instance of StartOfRound.playerRagdolls[deathAnimation] (or [0]) at the
        /// player's position. Sets deadBody on deadPlayerController.
        /// </summary>
        public void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController, int deathAnimation = 0)
        {
            if (deadPlayerController == null)
            {
                deadPlayerController = this;
            }
            Transform at = deadPlayerController.thisPlayerBody != null ? deadPlayerController.thisPlayerBody : deadPlayerController.transform;
            StartOfRound round = StartOfRound.Instance;
            GameObject prefab = deathAnimation >= 0 && deathAnimation < round.playerRagdolls.Count && round.playerRagdolls[deathAnimation] != null
                ? round.playerRagdolls[deathAnimation]
                : round.playerRagdolls[0];
            GameObject go = Instantiate(prefab, at.position, at.rotation, round.propsContainer);
            DeadBodyInfo body = go.GetComponent<DeadBodyInfo>();
            body.playerScript = deadPlayerController;
            body.playerObjectId = playerId;
            body.causeOfDeath = (CauseOfDeath)causeOfDeath;
            foreach (Rigidbody part in body.bodyParts)
            {
                if (part != null)
                {
                    part.velocity = bodyVelocity;
                }
            }
            deadPlayerController.deadBody = body;
        }

        public void DropAllHeldItemsAndSync(Vector3 targetFloorPosition, Vector3 itemPosition, Vector3 itemRotation, Vector3 eyePosition, Vector3 eyeRotation)
        {
            // Only the item in hand is dropped, and always at targetFloorPosition. itemPosition,
            // both rotations and eyePosition are ignored. The game drops every item in the
            // player's inventory slots.
            GrabbableObject item = currentlyHeldObjectServer;
            if (item != null)
            {
                item.isHeld = false;
                item.playerHeldBy = null;
                item.transform.SetParent(null, true);
                item.transform.position = targetFloorPosition;
            }
            isHoldingObject = false;
            currentlyHeldObjectServer = null;
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            // Only the transform moves. allowInteractTrigger and enableController are ignored, and
            // the CharacterController is not touched.
            transform.position = pos;
            if (withRotation)
            {
                transform.rotation = Quaternion.Euler(0f, rot, 0f);
            }
        }

        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            if (onlyGoUp && targetFearLevel < fearLevel)
            {
                return;
            }
            fearLevel = targetFearLevel;
        }

        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f, int layerMask = -1)
        {
            Transform eye = gameplayCamera != null ? gameplayCamera.transform : (playerEye != null ? playerEye : transform);
            float d = Vector3.Distance(eye.position, pos);
            if (d >= range)
            {
                return false;
            }
            if (Vector3.Angle(eye.forward, pos - eye.position) >= width && !(proximityAwareness > 0f && d < proximityAwareness))
            {
                return false;
            }
            int mask = layerMask != -1 ? layerMask : EnemyAI.SightMask();
            return !Physics.Linecast(eye.position, pos, mask, QueryTriggerInteraction.Ignore);
        }

        public void ChangeAudioListenerToObject(GameObject addToObject)
        {
        }

        public bool CheckConditionsForSinkingInQuicksand()
        {
            return isPlayerControlled && !isPlayerDead && !isInHangarShipRoom && !isInsideFactory;
        }

        public void ShowNameBillboard()
        {
            nameBillboardShownAt = Time.time;
            if (usernameAlpha != null)
            {
                usernameAlpha.alpha = 1f;
            }
            if (usernameCanvas != null)
            {
                usernameCanvas.gameObject.SetActive(true);
            }
        }
    }
}
