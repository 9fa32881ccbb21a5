// Stand-in for the game's EnemyAI (Assembly-CSharp): the base of every enemy. Plain behaviour only:
// Update runs DoAIInterval every AIIntervalTime seconds on the owner while alive; DoAIInterval sends
// the agent to `destination` when moveTowardsDestination; the line-of-sight checks use distance, a
// view angle and a line test against StartOfRound.collidersAndRoomMaskAndDefault; HitEnemy lowers
// enemyHP and kills at 0; KillEnemy marks the enemy dead (and destroys it when its type says so).
// None of the game's own decisions: a host's driver calls what the game would decide.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public Transform eye;
    public GameObject[] allAINodes;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isOutside;
    public int currentBehaviourStateIndex;
    public int previousBehaviourStateIndex;
    public Vector3 destination;
    public bool moveTowardsDestination = true;
    public bool movingTowardsTargetPlayer;
    public PlayerControllerB targetPlayer;
    public Vector3 serverPosition;
    public bool inSpecialAnimation;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public float stunNormalizedTimer;
    public PlayerControllerB stunnedByPlayer;

    /// <summary>Seconds between two DoAIInterval calls (the game's AI tick).</summary>
    public float AIIntervalTime = 0.2f;

    private float updateDestinationInterval;

    public virtual void Start()
    {
        if (agent == null)
        {
            agent = GetComponent<NavMeshAgent>();
        }
        if (allAINodes == null || allAINodes.Length == 0)
        {
            allAINodes = GameObject.FindGameObjectsWithTag(isOutside ? "OutsideAINode" : "AINode");
        }
        serverPosition = transform.position;
        // An idle enemy stays where it is until something gives it a destination.
        destination = transform.position;
        if (RoundManager.Instance != null && !RoundManager.Instance.SpawnedEnemies.Contains(this))
        {
            RoundManager.Instance.SpawnedEnemies.Add(this);
        }
    }

    public virtual void Update()
    {
        if (stunNormalizedTimer > 0f)
        {
            stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
        }
        if (isEnemyDead || !IsOwner)
        {
            return;
        }
        if (movingTowardsTargetPlayer && targetPlayer != null)
        {
            destination = targetPlayer.transform.position;
        }
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval <= 0f)
        {
            updateDestinationInterval = AIIntervalTime;
            DoAIInterval();
        }
    }

    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination && AgentUsable())
        {
            agent.SetDestination(destination);
        }
        SyncPositionToClients();
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    protected bool AgentUsable()
    {
        return agent != null && agent.enabled && agent.isOnNavMesh;
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = stateIndex;
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            NavMeshPath path = new NavMeshPath();
            int mask = agent != null ? agent.areaMask : NavMesh.AllAreas;
            if (!NavMesh.CalculatePath(transform.position, position, mask, path) || path.status != NavMeshPathStatus.PathComplete)
            {
                return false;
            }
        }
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = position;
        if (AgentUsable())
        {
            agent.SetDestination(position);
        }
        return true;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
        moveTowardsDestination = true;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null)
        {
            return;
        }
        search.inProgress = false;
        if (clear)
        {
            search.unsearchedNodes.Clear();
            search.currentTargetNode = null;
        }
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        allAINodes = GameObject.FindGameObjectsWithTag(outside ? "OutsideAINode" : "AINode");
    }

    public void SyncPositionToClients()
    {
        // This only records the position locally and sends nothing to other clients. The game
        // sends the enemy's position to the clients from here.
        serverPosition = transform.position;
    }

    // ---- players -------------------------------------------------------------------------

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool cannotBeInSpecialAnimation = false)
    {
        if (playerScript == null)
        {
            return false;
        }
        if (cannotBeInShip && playerScript.isInHangarShipRoom)
        {
            return false;
        }
        if (!playerScript.isPlayerControlled || playerScript.isPlayerDead)
        {
            return false;
        }
        if (cannotBeInSpecialAnimation && playerScript.inAnimationWithEnemy != null && playerScript.inAnimationWithEnemy != this)
        {
            return false;
        }
        if (!overrideInsideFactoryCheck && playerScript.isInsideFactory == isOutside)
        {
            return false;
        }
        return true;
    }

    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation || stunNormalizedTimer > 0f || other == null)
        {
            return null;
        }
        PlayerControllerB component = other.GetComponentInParent<PlayerControllerB>();
        if (component == null || component != GameNetworkManager.LocalPlayer())
        {
            return null;
        }
        if (!PlayerIsTargetable(component, false, overrideIsInsideFactoryCheck))
        {
            Debug.Log("Player is not targetable");
            return null;
        }
        return component;
    }

    private static PlayerControllerB[] Players()
    {
        StartOfRound round = StartOfRound.Instance;
        return round != null && round.allPlayerScripts != null ? round.allPlayerScripts : new PlayerControllerB[0];
    }

    internal static int SightMask()
    {
        return StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
    }

    /// <summary>
    /// True when a collider on the sight mask lies between the two points. The target player's
    /// and this enemy's own colliders do not count.
    /// </summary>
    protected bool SightBlocked(Vector3 from, Vector3 to, PlayerControllerB target)
    {
        Vector3 d = to - from;
        float dist = d.magnitude;
        if (dist < 0.001f)
        {
            return false;
        }
        foreach (RaycastHit hit in Physics.RaycastAll(from, d / dist, dist, SightMask(), QueryTriggerInteraction.Ignore))
        {
            Collider c = hit.collider;
            if (c == null)
            {
                continue;
            }
            if (c.transform == transform || c.transform.IsChildOf(transform))
            {
                continue;
            }
            if (target != null && (c.transform == target.transform || c.transform.IsChildOf(target.transform)))
            {
                continue;
            }
            return true;
        }
        return false;
    }

    private Transform EyeOr(Transform overrideEye)
    {
        return overrideEye != null ? overrideEye : eye;
    }

    private Vector3 EyePosition(Transform e)
    {
        return e != null ? e.position : transform.position + Vector3.up;
    }

    internal static Vector3 PlayerSightPoint(PlayerControllerB p)
    {
        if (p.gameplayCamera != null)
        {
            return p.gameplayCamera.transform.position;
        }
        return p.transform.position + Vector3.up * 1.5f;
    }

    private bool Sees(Vector3 point, PlayerControllerB target, float width, float range, float proximityAwareness, Transform overrideEye)
    {
        Transform e = EyeOr(overrideEye);
        Vector3 from = EyePosition(e);
        Vector3 forward = e != null ? e.forward : transform.forward;
        float d = Vector3.Distance(from, point);
        if (d >= range || SightBlocked(from, point, target))
        {
            return false;
        }
        return Vector3.Angle(forward, point - from) < width || (proximityAwareness > 0f && d < proximityAwareness);
    }

    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
    {
        return Sees(objectPosition, null, width, range, proximityAwareness, overrideEye);
    }

    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        foreach (PlayerControllerB p in Players())
        {
            if (PlayerIsTargetable(p) && Sees(PlayerSightPoint(p), p, width, range, proximityAwareness, null))
            {
                return p;
            }
        }
        return null;
    }

    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1, float bufferDistance = 0f)
    {
        PlayerControllerB best = null;
        float bestDistance = float.MaxValue;
        foreach (PlayerControllerB p in Players())
        {
            if (!PlayerIsTargetable(p) || !Sees(PlayerSightPoint(p), p, width, range, proximityAwareness, null))
            {
                continue;
            }
            float d = Vector3.Distance(transform.position, p.transform.position);
            if (d < bestDistance - bufferDistance || best == null)
            {
                best = p;
                bestDistance = d;
            }
        }
        return best;
    }

    public PlayerControllerB GetClosestPlayer(bool requireLineOfSight = false, bool cannotBeInShip = false, bool cannotBeNearShip = false)
    {
        PlayerControllerB best = null;
        float bestDistance = float.MaxValue;
        foreach (PlayerControllerB p in Players())
        {
            if (!PlayerIsTargetable(p, cannotBeInShip))
            {
                continue;
            }
            if (requireLineOfSight && SightBlocked(EyePosition(eye), PlayerSightPoint(p), p))
            {
                continue;
            }
            float d = Vector3.Distance(transform.position, p.transform.position);
            if (d < bestDistance)
            {
                best = p;
                bestDistance = d;
            }
        }
        return best;
    }

    // ---- nodes ---------------------------------------------------------------------------

    private List<GameObject> NodesByDistance(Vector3 pos, bool avoidLineOfSight)
    {
        var nodes = new List<GameObject>();
        if (allAINodes != null)
        {
            foreach (GameObject n in allAINodes)
            {
                if (n != null)
                {
                    nodes.Add(n);
                }
            }
        }
        nodes.Sort((a, b) => Vector3.Distance(pos, a.transform.position).CompareTo(Vector3.Distance(pos, b.transform.position)));
        if (avoidLineOfSight)
        {
            // Nodes that a living player can see are left out, unless that leaves none.
            List<GameObject> hidden = nodes.FindAll(n => !SeenByAnyPlayer(n.transform.position + Vector3.up * 0.5f));
            if (hidden.Count > 0)
            {
                nodes = hidden;
            }
        }
        return nodes;
    }

    private bool SeenByAnyPlayer(Vector3 point)
    {
        foreach (PlayerControllerB p in Players())
        {
            if (p != null && p.isPlayerControlled && !p.isPlayerDead && !SightBlocked(PlayerSightPoint(p), point, p))
            {
                return true;
            }
        }
        return false;
    }

    public Transform ChooseClosestNodeToPosition(Vector3 pos, bool avoidLineOfSight = false, int offset = 0)
    {
        List<GameObject> nodes = NodesByDistance(pos, avoidLineOfSight);
        if (nodes.Count == 0)
        {
            return null;
        }
        return nodes[Mathf.Clamp(offset, 0, nodes.Count - 1)].transform;
    }

    /// <summary>capDistance above 0 leaves out nodes farther than that from this enemy.</summary>
    public Transform ChooseFarthestNodeFromPosition(Vector3 pos, bool avoidLineOfSight = false, int offset = 0, bool doAsync = false, int maxAsyncIterations = 50, int capDistance = -1)
    {
        // doAsync and maxAsyncIterations are ignored, and the node is always chosen in this one
        // call. In the game, doAsync spreads the search over several calls.
        List<GameObject> nodes = NodesByDistance(pos, avoidLineOfSight);
        if (capDistance > 0)
        {
            nodes = nodes.FindAll(n => Vector3.Distance(transform.position, n.transform.position) <= capDistance);
        }
        if (nodes.Count == 0)
        {
            return null;
        }
        nodes.Reverse();
        return nodes[Mathf.Clamp(offset, 0, nodes.Count - 1)].transform;
    }

    // ---- hits, stuns, death --------------------------------------------------------------

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead)
        {
            return;
        }
        enemyHP -= force;
        if (enemyHP <= 0 && (enemyType == null || enemyType.canDie))
        {
            KillEnemyOnOwnerClient();
        }
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default(Vector3), PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        int who = playerWhoHit != null ? (int)playerWhoHit.playerClientId : -1;
        HitEnemyServerRpc(force, who, playHitSFX, hitID);
    }

    public void HitEnemyServerRpc(int force, int playerWhoHit, bool playHitSFX, int hitID = -1)
    {
        // On a machine that is not the server, this does nothing, so a hit made there is lost. A
        // real ServerRpc goes from any client to the server. HitEnemyClientRpc then runs the hit
        // only on the machine that calls it, not on every client.
        if (GameRpc.IsServer)
        {
            HitEnemyClientRpc(force, playerWhoHit, playHitSFX, hitID);
        }
    }

    public void HitEnemyClientRpc(int force, int playerWhoHit, bool playHitSFX, int hitID = -1)
    {
        PlayerControllerB[] players = Players();
        PlayerControllerB p = playerWhoHit >= 0 && playerWhoHit < players.Length ? players[playerWhoHit] : null;
        HitEnemy(force, p, playHitSFX, hitID);
    }

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead)
        {
            return;
        }
        if (setToStunned)
        {
            stunNormalizedTimer = setToStunTime;
            stunnedByPlayer = setStunnedByPlayer;
        }
        else
        {
            stunNormalizedTimer = 0f;
            stunnedByPlayer = null;
        }
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (!IsOwner || isEnemyDead)
        {
            return;
        }
        bool destroy = overrideDestroy || (enemyType != null && enemyType.destroyOnDeath);
        KillEnemy(destroy);
        KillEnemyServerRpc(destroy);
    }

    public void KillEnemyServerRpc(bool destroy)
    {
        // As with hits, nothing is sent. A kill started off the server is not passed on, and
        // KillEnemyClientRpc runs only locally rather than on every client.
        if (GameRpc.IsServer)
        {
            KillEnemyClientRpc(destroy);
        }
    }

    public void KillEnemyClientRpc(bool destroy)
    {
        if (!isEnemyDead)
        {
            KillEnemy(destroy);
        }
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        stunNormalizedTimer = 0f;
        movingTowardsTargetPlayer = false;
        if (agent != null)
        {
            agent.enabled = false;
        }
        if (destroy || (enemyType != null && enemyType.destroyOnDeath))
        {
            NetworkObject no = NetworkObject;
            if (no != null && no.IsSpawned && GameRpc.IsServer)
            {
                no.Despawn(true);
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}
