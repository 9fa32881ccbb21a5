// Stand-in for the game's SandSpiderAI (Assembly-CSharp): the spider. Plain behaviour only, each
// method doing what its name says and no more of the game's own AI (a host's driver calls what the
// game would decide, e.g. HangBodyFromCeiling when the spider has reached its wall):
// - Update: per-frame speeds (agent and spiderSpeed, 0 while stunned), timers, meshContainerTarget
//   (the spider's own position on the owner, the synced position elsewhere); the owner syncs the
//   mesh position every 0.1 s. LateUpdate: the mesh container eases toward meshContainerTarget at
//   spiderSpeed, then turns and the legs step.
// - OnCollideWithPlayer: the bite (90 damage, Mauling) once a second, then HitPlayerServerRpc.
// - GrabBody holds a body at mouthTarget; turnBodyIntoWeb wraps it (spooling for 2 s, then spooled);
//   CancelSpoolingBody stops the wrap and lets go of the body;
//   HangBodyFromCeiling hangs the held body from a rope under the ceiling above it and lets go.
// - AttemptPlaceWebTrap / SpawnWebTrap*Rpc place web traps into webTraps.
// - HitEnemy: the owner's spider chases the player who hit it (state 2).
// - KillEnemy drops the held body and frees players from its webs.
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

public class SandSpiderAI : EnemyAI
{
    public Transform abdomen;
    public Transform meshContainer;
    public Transform mouthTarget;
    public Transform homeNode;
    public Transform[] legTargets;
    public Transform[] legDefaultPositions;
    public Vector3[] legPositions;

    public AudioSource footstepAudio;
    public AudioClip breakWebSFX;
    public AudioClip hangPlayerSFX;
    public AudioClip hitWebSFX;

    public AISearchRoutine currentSearch = new AISearchRoutine();
    public AISearchRoutine patrolHomeBase = new AISearchRoutine();

    public GameObject hangBodyPhysicsPrefab;
    public GameObject webTrapPrefab;
    public List<SandSpiderWebTrap> webTraps = new List<SandSpiderWebTrap>();
    public int maxWebTrapsToPlace = 4;

    public Material playerBodyWebMat;
    public Mesh playerBodyWebMesh;
    public SkinnedMeshRenderer spiderNormalMesh;
    public SkinnedMeshRenderer spiderSafeModeMesh;

    public float spiderSpeed;
    public float overrideAnimation;
    public bool lookingForWallPosition;
    public Vector3 wallPosition;
    public bool navigateMeshTowardsPosition;
    public Vector3 navigateToPositionTarget;
    public Vector3 meshContainerPosition;
    public Vector3 meshContainerTarget;
    public Vector3 meshContainerServerPosition;
    public Vector3 meshContainerServerRotation;

    /// <summary>Stand-in only: the trap id of the last web trip (-1: none).</summary>
    public int lastTripTrapID = -1;

    private DeadBodyInfo currentlyHeldBody;
    private bool decidedChanceToHangBodyEarly;
    private bool spoolingPlayerBody;
    private bool spooledPlayerBody;
    private Coroutine turnBodyIntoWebCoroutine;
    private bool onWall;
    private bool reachedWallPosition;
    private bool gotWallPositionInLOS;
    private bool watchFromDistance;
    private float chaseTimer;
    private float timeSinceHittingPlayer;
    private float timeSincePlacingWebTrap;
    private Quaternion meshContainerTargetRotation;
    private bool overrideSpiderLookRotation;

    private float syncMeshTimer;
    private int wrapEpoch;

    private const float WalkSpeed = 4.25f;
    private const float ChaseSpeed = 5.5f;

    public override void Start()
    {
        base.Start();
        if (meshContainer != null)
        {
            meshContainerPosition = meshContainer.position;
            meshContainerTarget = meshContainer.position;
            meshContainerServerPosition = meshContainer.position;
            meshContainerTargetRotation = meshContainer.rotation;
        }
        else
        {
            meshContainerPosition = transform.position;
            meshContainerTarget = transform.position;
            meshContainerTargetRotation = transform.rotation;
        }
        if (legDefaultPositions != null && (legPositions == null || legPositions.Length != legDefaultPositions.Length))
        {
            legPositions = new Vector3[legDefaultPositions.Length];
            for (int i = 0; i < legDefaultPositions.Length; i++)
            {
                legPositions[i] = legDefaultPositions[i] != null ? legDefaultPositions[i].position : transform.position;
            }
        }
        homeNode = ChooseClosestNodeToPosition(transform.position);
    }

    public override void Update()
    {
        if (!isEnemyDead && IsOwner)
        {
            // The speeds are set afresh every frame, so anything that scales them scales this
            // frame's value only.
            float speed = stunNormalizedTimer > 0f ? 0f : (currentBehaviourStateIndex == 2 ? ChaseSpeed : WalkSpeed);
            spiderSpeed = speed;
            if (agent != null)
            {
                agent.speed = speed;
            }
        }
        base.Update();
        timeSinceHittingPlayer += Time.deltaTime;
        timeSincePlacingWebTrap += Time.deltaTime;
        if (isEnemyDead)
        {
            return;
        }
        if (IsOwner)
        {
            if (!navigateMeshTowardsPosition && !onWall)
            {
                meshContainerTarget = transform.position;
            }
            syncMeshTimer -= Time.deltaTime;
            if (syncMeshTimer <= 0f)
            {
                syncMeshTimer = 0.1f;
                SyncMeshContainerPositionToClients();
            }
        }
        else
        {
            meshContainerTarget = meshContainerServerPosition;
        }
    }

    private void LateUpdate()
    {
        if (meshContainer == null || isEnemyDead)
        {
            return;
        }
        // The body steps here, after every Update postfix has scaled spiderSpeed and the LateUpdate
        // prefixes have set meshContainerTarget.
        meshContainerPosition = Vector3.MoveTowards(meshContainerPosition, meshContainerTarget, spiderSpeed * Time.deltaTime);
        meshContainer.position = meshContainerPosition;
        if (!overrideSpiderLookRotation)
        {
            Vector3 move = meshContainerTarget - meshContainerPosition;
            move.y = 0f;
            if (move.sqrMagnitude > 0.0001f)
            {
                meshContainerTargetRotation = Quaternion.LookRotation(move, Vector3.up);
            }
        }
        Quaternion q = meshContainerTargetRotation;
        if (q.x != 0f || q.y != 0f || q.z != 0f || q.w != 0f)
        {
            meshContainer.rotation = Quaternion.Slerp(meshContainer.rotation, q, Mathf.Clamp01(Time.deltaTime * 8f));
        }
        // Legs: each foot stays put until its default spot is more than 1.4 m away, then steps
        // there.
        if (legTargets != null && legDefaultPositions != null && legPositions != null)
        {
            int n = Mathf.Min(legTargets.Length, Mathf.Min(legDefaultPositions.Length, legPositions.Length));
            for (int i = 0; i < n; i++)
            {
                if (legTargets[i] == null || legDefaultPositions[i] == null)
                {
                    continue;
                }
                if (Vector3.Distance(legPositions[i], legDefaultPositions[i].position) > 1.4f)
                {
                    legPositions[i] = legDefaultPositions[i].position;
                }
                legTargets[i].position = legPositions[i];
            }
        }
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
    }

    public void SetSpiderLookAtPosition(Vector3 lookAt)
    {
        Vector3 from = meshContainer != null ? meshContainer.position : transform.position;
        Vector3 d = lookAt - from;
        if (d.sqrMagnitude > 0.0001f)
        {
            meshContainerTargetRotation = Quaternion.LookRotation(d, Vector3.up);
        }
    }

    public void CalculateSpiderPathToPosition()
    {
        NavMeshPath path = new NavMeshPath();
        if (NavMesh.CalculatePath(meshContainerPosition, navigateToPositionTarget, NavMesh.AllAreas, path) && path.corners != null && path.corners.Length > 1)
        {
            meshContainerTarget = path.corners[1];
        }
        else
        {
            navigateMeshTowardsPosition = false;
        }
    }

    // ---- the bite -------------------------------------------------------------------------

    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, spoolingPlayerBody);
        if (player != null && timeSinceHittingPlayer > 1f)
        {
            timeSinceHittingPlayer = 0f;
            player.DamagePlayer(90, true, true, CauseOfDeath.Mauling, 0, false, default(Vector3));
            HitPlayerServerRpc((int)player.playerClientId);
        }
    }

    public void HitPlayerServerRpc(int playerId)
    {
        if (GameRpc.IsServer)
        {
            HitPlayerClientRpc(playerId);
        }
    }

    public void HitPlayerClientRpc(int playerId)
    {
        if (creatureAnimator != null)
        {
            creatureAnimator.SetTrigger("attack");
        }
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (IsOwner && !isEnemyDead)
        {
            // A hit spider turns on whoever hit it and chases them.
            targetPlayer = playerWhoHit;
            destination = playerWhoHit.transform.position;
            movingTowardsTargetPlayer = true;
            watchFromDistance = false;
            chaseTimer = 12.5f;
            SwitchToBehaviourState(2);
        }
    }

    public override void KillEnemy(bool destroy = false)
    {
        CancelSpoolingBody();
        foreach (SandSpiderWebTrap web in webTraps)
        {
            if (web != null)
            {
                web.CallPlayerLeaveWebOnDeath();
            }
        }
        base.KillEnemy(destroy);
    }

    private void DropHeldBody()
    {
        DeadBodyInfo body = currentlyHeldBody;
        currentlyHeldBody = null;
        if (body != null)
        {
            body.attachedTo = null;
            body.attachedLimb = null;
            body.matchPositionExactly = false;
        }
        if (creatureAnimator != null)
        {
            creatureAnimator.SetBool("carryingBody", false);
        }
    }

    // ---- bodies ---------------------------------------------------------------------------

    public void GrabBody(DeadBodyInfo body)
    {
        if (body == null)
        {
            return;
        }
        currentlyHeldBody = body;
        body.attachedTo = mouthTarget != null ? mouthTarget : transform;
        AttachByPartSix(body);
        body.matchPositionExactly = true;
        if (creatureAnimator != null)
        {
            creatureAnimator.SetBool("carryingBody", true);
        }
    }

    /// <summary>The body is held and hung by bodyParts[6], or by its last part when it has fewer.</summary>
    private static void AttachByPartSix(DeadBodyInfo body)
    {
        if (body.bodyParts != null && body.bodyParts.Length > 0)
        {
            body.attachedLimb = body.bodyParts[Mathf.Min(6, body.bodyParts.Length - 1)];
        }
    }

    public void GrabBodyServerRpc(int playerId)
    {
        if (GameRpc.IsServer)
        {
            GrabBodyClientRpc(playerId);
        }
    }

    public void GrabBodyClientRpc(int playerId)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null || playerId < 0 || playerId >= round.allPlayerScripts.Length)
        {
            return;
        }
        PlayerControllerB player = round.allPlayerScripts[playerId];
        // The caller may already hold it (the owner grabs first, then tells everyone).
        if (player != null && player.deadBody != null && currentlyHeldBody != player.deadBody)
        {
            GrabBody(player.deadBody);
        }
    }

    /// <summary>Stops the wrap and lets go of the held body (it is set down where it is).</summary>
    public void CancelSpoolingBody()
    {
        DropHeldBody();
        wrapEpoch++;
        spoolingPlayerBody = false;
        turnBodyIntoWebCoroutine = null;
        if (creatureAnimator != null)
        {
            creatureAnimator.SetBool("spool", false);
        }
    }

    /// <summary>
    /// The wrap: spooling for 2 s, then the held body is spooled (its mesh becomes the web mesh
    /// when the spider has one). A later wrap or CancelSpoolingBody ends an earlier one.
    /// </summary>
    public IEnumerator turnBodyIntoWeb()
    {
        int epoch = ++wrapEpoch;
        spoolingPlayerBody = true;
        if (creatureAnimator != null)
        {
            creatureAnimator.SetBool("spool", true);
        }
        float t = 0f;
        while (t < 2f)
        {
            if (epoch != wrapEpoch || isEnemyDead)
            {
                yield break;
            }
            t += Time.deltaTime;
            yield return null;
        }
        if (epoch != wrapEpoch)
        {
            yield break;
        }
        spoolingPlayerBody = false;
        spooledPlayerBody = true;
        if (creatureAnimator != null)
        {
            creatureAnimator.SetBool("spool", false);
        }
        DeadBodyInfo body = currentlyHeldBody;
        if (body != null && playerBodyWebMesh != null)
        {
            SkinnedMeshRenderer skin = body.gameObject.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (skin != null)
            {
                skin.sharedMesh = playerBodyWebMesh;
                if (playerBodyWebMat != null)
                {
                    skin.sharedMaterial = playerBodyWebMat;
                }
            }
        }
        turnBodyIntoWebCoroutine = null;
    }

    public void SpiderTurnBodyIntoWebServerRpc()
    {
        if (GameRpc.IsServer)
        {
            SpiderTurnBodyIntoWebClientRpc();
        }
    }

    public void SpiderTurnBodyIntoWebClientRpc()
    {
        // The owner usually started its own wrap already (and stored it); only start one if none runs.
        if (turnBodyIntoWebCoroutine == null && !spoolingPlayerBody && !spooledPlayerBody && currentlyHeldBody != null)
        {
            turnBodyIntoWebCoroutine = StartCoroutine(turnBodyIntoWeb());
        }
    }

    public void SpiderHangBodyServerRpc()
    {
        if (GameRpc.IsServer)
        {
            SpiderHangBodyClientRpc();
        }
    }

    public void SpiderHangBodyClientRpc()
    {
        HangBodyFromCeiling();
    }

    /// <summary>
    /// Hangs the held body from a rope (an instance of hangBodyPhysicsPrefab) anchored at the ceiling
    /// straight above the abdomen, then lets go of it.
    /// </summary>
    public void HangBodyFromCeiling()
    {
        DeadBodyInfo body = currentlyHeldBody;
        if (body == null)
        {
            return;
        }
        int mask = SightMask();
        Vector3 from = abdomen != null ? abdomen.position : transform.position + Vector3.up;
        Vector3 top = Physics.Raycast(from, Vector3.up, out RaycastHit ceiling, 25f, mask, QueryTriggerInteraction.Ignore)
            ? ceiling.point
            : from + Vector3.up * 4f;
        GameObject rope = Instantiate(hangBodyPhysicsPrefab, top, Quaternion.identity, MapPropsParent());
        SetLineRendererPoints line = rope.GetComponentInChildren<SetLineRendererPoints>();
        Transform limb = body.attachedLimb != null ? body.attachedLimb.transform : body.transform;
        line.target.position = new Vector3(top.x, Mathf.Min(limb.position.y, top.y - 0.5f), top.z);
        body.attachedTo = line.target;
        AttachByPartSix(body);
        body.matchPositionExactly = false;
        if (body.bodyAudio != null && hangPlayerSFX != null)
        {
            body.bodyAudio.PlayOneShot(hangPlayerSFX);
        }
        decidedChanceToHangBodyEarly = false;
        currentlyHeldBody = null;
        if (creatureAnimator != null)
        {
            creatureAnimator.SetBool("carryingBody", false);
        }
    }

    /// <summary>The round's map props container (null when there is none): ropes and webs go under it.</summary>
    private static Transform MapPropsParent()
    {
        return RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null
            ? RoundManager.Instance.mapPropsContainer.transform
            : null;
    }

    // ---- webs -----------------------------------------------------------------------------

    /// <summary>
    /// Looks along a few horizontal lines through the abdomen for a surface on both sides within
    /// 6 m; places a web between the two hits when it finds one.
    /// </summary>
    public bool AttemptPlaceWebTrap()
    {
        if (webTraps.Count >= maxWebTrapsToPlace)
        {
            return false;
        }
        int mask = SightMask();
        Vector3 from = abdomen != null ? abdomen.position : transform.position + Vector3.up * 0.5f;
        float first = Random.Range(0f, 180f);
        for (int i = 0; i < 4; i++)
        {
            Vector3 dir = Quaternion.Euler(0f, first + i * 45f, 0f) * Vector3.forward;
            if (Physics.Raycast(from, dir, out RaycastHit a, 6f, mask, QueryTriggerInteraction.Ignore)
                && Physics.Raycast(from, -dir, out RaycastHit b, 6f, mask, QueryTriggerInteraction.Ignore)
                && Vector3.Distance(a.point, b.point) > 1.5f)
            {
                timeSincePlacingWebTrap = 0f;
                SpawnWebTrapServerRpc(b.point, a.point);
                return true;
            }
        }
        return false;
    }

    public void SpawnWebTrapServerRpc(Vector3 startPosition, Vector3 endPosition)
    {
        if (GameRpc.IsServer)
        {
            SpawnWebTrapClientRpc(startPosition, endPosition);
        }
    }

    /// <summary>
    /// Places a web trap at startPosition facing endPosition (local +Z runs along the strand), its
    /// centerOfWeb at the middle, and adds it to webTraps (its index is its trapID).
    /// </summary>
    public void SpawnWebTrapClientRpc(Vector3 startPosition, Vector3 endPosition)
    {
        Vector3 along = endPosition - startPosition;
        float length = along.magnitude;
        Quaternion rotation = length > 0.01f ? Quaternion.LookRotation(along) : Quaternion.identity;
        GameObject go = Instantiate(webTrapPrefab, startPosition, rotation, MapPropsParent());
        // The prefab's trigger is stretched to the strand, so it trips where the web is drawn.
        BoxCollider stretched = go.GetComponent<BoxCollider>();
        stretched.center = new Vector3(stretched.center.x, stretched.center.y, length / 2f);
        stretched.size = new Vector3(stretched.size.x, stretched.size.y, Mathf.Max(0.1f, length));
        SandSpiderWebTrap trap = go.GetComponentInChildren<SandSpiderWebTrap>();
        trap.mainScript = this;
        trap.trapID = webTraps.Count;
        trap.centerOfWeb.position = (startPosition + endPosition) / 2f;
        webTraps.Add(trap);
    }

    public void PlayerTripWebServerRpc(int trapID, int playerNum)
    {
        if (GameRpc.IsServer)
        {
            PlayerTripWebClientRpc(trapID, playerNum);
        }
    }

    public void PlayerTripWebClientRpc(int trapID, int playerNum)
    {
        lastTripTrapID = trapID;
        if (trapID >= 0 && trapID < webTraps.Count && webTraps[trapID] != null && webTraps[trapID].webAudio != null && hitWebSFX != null)
        {
            webTraps[trapID].webAudio.PlayOneShot(hitWebSFX);
        }
    }

    // ---- mesh sync ------------------------------------------------------------------------

    public void SyncMeshContainerPositionToClients()
    {
        if (meshContainer == null)
        {
            return;
        }
        SyncMeshContainerPositionClientRpc(meshContainer.position, meshContainer.eulerAngles);
    }

    public void SyncMeshContainerPositionClientRpc(Vector3 syncPosition, Vector3 syncRotation)
    {
        meshContainerServerPosition = syncPosition;
        meshContainerServerRotation = syncRotation;
    }
}
