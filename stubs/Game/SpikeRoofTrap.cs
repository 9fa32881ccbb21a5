// Stand-in for the game's SpikeRoofTrap (Assembly-CSharp): a ceiling of spikes. OnTriggerStay (a
// host calls it while the spikes come down on a collider) crushes the living local player
// (CauseOfDeath.Crushing) while trapActive.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class SpikeRoofTrap : NetworkBehaviour
{
    public bool trapActive = true;

    private void OnTriggerStay(Collider other)
    {
        if (!trapActive || other == null)
        {
            return;
        }
        PlayerControllerB p = other.gameObject.GetComponent<PlayerControllerB>();
        PlayerControllerB local = GameNetworkManager.LocalPlayer();
        if (p != null && p == local && !p.isPlayerDead)
        {
            p.KillPlayer(Vector3.down * 17f, true, CauseOfDeath.Crushing, 0);
        }
    }
}
