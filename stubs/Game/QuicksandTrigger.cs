// Stand-in for the game's QuicksandTrigger (Assembly-CSharp): quicksand or water. While the local
// player stays in it (OnTriggerStay, called by a host) and CheckConditionsForSinkingInQuicksand
// allows it, sinkingLocalPlayer is set and the player is slowed and sinking; OnTriggerExit undoes it.
using GameNetcodeStuff;
using UnityEngine;

public class QuicksandTrigger : MonoBehaviour
{
    public bool sinkingLocalPlayer;

    private void OnTriggerStay(Collider other)
    {
        PlayerControllerB p = other != null ? other.gameObject.GetComponent<PlayerControllerB>() : null;
        if (p == null || p != GameNetworkManager.LocalPlayer() || sinkingLocalPlayer)
        {
            return;
        }
        if (p.CheckConditionsForSinkingInQuicksand())
        {
            sinkingLocalPlayer = true;
            p.isSinking = true;
            p.isMovementHindered++;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        PlayerControllerB p = other != null ? other.gameObject.GetComponent<PlayerControllerB>() : null;
        if (p == null || p != GameNetworkManager.LocalPlayer() || !sinkingLocalPlayer)
        {
            return;
        }
        sinkingLocalPlayer = false;
        p.isSinking = false;
        p.isMovementHindered = Mathf.Max(0, p.isMovementHindered - 1);
    }
}
