// Stand-in for the game's Landmine (Assembly-CSharp): a mine. The local player stepping on it
// (OnTriggerEnter) sets localPlayerOnMine; stepping off (OnTriggerExit) sets it off; a body
// (a collider tagged "PlayerRagdoll...") landing on it sets it off at once. Going off (Detonate)
// kills the living players within 5.7 m (CauseOfDeath.Blast). Update lets go of a dead local player.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Landmine : NetworkBehaviour
{
    public bool hasExploded;
    public float killRange = 5.7f;

    private bool localPlayerOnMine;

    private void Update()
    {
        PlayerControllerB local = GameNetworkManager.LocalPlayer();
        if (localPlayerOnMine && (local == null || local.isPlayerDead))
        {
            localPlayerOnMine = false;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (hasExploded || other == null)
        {
            return;
        }
        if (other.CompareTag("Player"))
        {
            PlayerControllerB p = other.gameObject.GetComponent<PlayerControllerB>();
            if (p != null && p == GameNetworkManager.LocalPlayer() && !p.isPlayerDead)
            {
                localPlayerOnMine = true;
            }
        }
        else if (other.tag.StartsWith("PlayerRagdoll"))
        {
            Detonate();
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (hasExploded || other == null || !localPlayerOnMine || !other.CompareTag("Player"))
        {
            return;
        }
        PlayerControllerB p = other.gameObject.GetComponent<PlayerControllerB>();
        if (p != null && p == GameNetworkManager.LocalPlayer())
        {
            localPlayerOnMine = false;
            Detonate();
        }
    }

    public void Detonate()
    {
        if (hasExploded)
        {
            return;
        }
        hasExploded = true;
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
        {
            return;
        }
        foreach (PlayerControllerB p in round.allPlayerScripts)
        {
            if (p != null && p.isPlayerControlled && !p.isPlayerDead && Vector3.Distance(p.transform.position, transform.position) < killRange)
            {
                p.KillPlayer(Vector3.up * 15f, true, CauseOfDeath.Blast, 0);
            }
        }
    }
}
