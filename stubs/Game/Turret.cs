// Stand-in for the game's Turret (Assembly-CSharp): a gun turret. CheckForPlayersInLineOfSight
// returns the first living player within range (and within rotationRange degrees of its aim when
// angleRangeCheck) with nothing in between; Update keeps that player as targetPlayerWithRotation
// and TurnTowardsTargetIfHasLOS turns the turret to them unless the target is dead
// (targetingDeadPlayer), then shoots them every fireInterval seconds (50 damage, Gunshots) when it
// has line of sight.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// The game's turret works through modes (detecting, charging, firing, berserk) before it shoots;
/// this stub has none of them and shoots a visible player straight away every fireInterval seconds.
/// </summary>
public class Turret : NetworkBehaviour
{
    public Transform centerPoint;
    public Transform turretRod;
    public float rotationRange = 45f;
    public float range = 30f;
    public float fireInterval = 0.5f;
    public bool turretActive = true;
    public bool hasLineOfSight;

    private PlayerControllerB targetPlayerWithRotation;
    private bool targetingDeadPlayer;
    private float fireTimer;

    private Transform Center()
    {
        return centerPoint != null ? centerPoint : transform;
    }

    private void Update()
    {
        if (!turretActive)
        {
            return;
        }
        PlayerControllerB seen = CheckForPlayersInLineOfSight(2f, true);
        if (seen != null)
        {
            targetPlayerWithRotation = seen;
            targetingDeadPlayer = seen.isPlayerDead;
        }
        TurnTowardsTargetIfHasLOS();
        fireTimer -= Time.deltaTime;
        if (hasLineOfSight && targetPlayerWithRotation != null && fireTimer <= 0f)
        {
            fireTimer = fireInterval;
            targetPlayerWithRotation.DamagePlayer(50, true, true, CauseOfDeath.Gunshots, 0, false, Center().forward * 40f);
        }
    }

    public PlayerControllerB CheckForPlayersInLineOfSight(float radius = 2f, bool angleRangeCheck = false)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
        {
            return null;
        }
        Transform c = Center();
        foreach (PlayerControllerB p in round.allPlayerScripts)
        {
            if (p == null || !p.isPlayerControlled || p.isPlayerDead)
            {
                continue;
            }
            Vector3 point = p.transform.position + Vector3.up;
            Vector3 d = point - c.position;
            if (d.magnitude > range || (angleRangeCheck && Vector3.Angle(c.forward, d) > rotationRange))
            {
                continue;
            }
            if (!Physics.Linecast(c.position, point, round.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
            {
                return p;
            }
        }
        return null;
    }

    private void TurnTowardsTargetIfHasLOS()
    {
        PlayerControllerB target = targetPlayerWithRotation;
        if (target == null || targetingDeadPlayer || target.isPlayerDead)
        {
            hasLineOfSight = false;
            if (target != null && (targetingDeadPlayer || target.isPlayerDead))
            {
                targetPlayerWithRotation = null;
            }
            return;
        }
        Transform c = Center();
        Vector3 point = target.transform.position + Vector3.up;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMask : -5;
        hasLineOfSight = !Physics.Linecast(c.position, point, mask, QueryTriggerInteraction.Ignore);
        if (hasLineOfSight && turretRod != null && (point - turretRod.position).sqrMagnitude > 0.0001f)
        {
            turretRod.rotation = Quaternion.LookRotation(point - turretRod.position);
        }
    }
}
