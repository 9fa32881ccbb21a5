// Stand-in for the game's SandSpiderWebTrap (Assembly-CSharp): one web strand. The local player
// inside it (OnTriggerStay) is slowed (isMovementHindered, hinderedMultiplier), becomes
// currentTrappedPlayer, the web's sound loops, and the spider hears of it (PlayerTripWebServerRpc).
// PlayerLeaveWeb undoes the slow-down. Update stands in for the physics trigger messages: it calls
// OnTriggerStay while the local player's controller overlaps any of the web's colliders, and lets the
// player go when they no longer overlap or are dead.
using GameNetcodeStuff;
using UnityEngine;

public class SandSpiderWebTrap : MonoBehaviour
{
    public SandSpiderAI mainScript;
    public int trapID;
    public Transform centerOfWeb;
    public AudioSource webAudio;
    public PlayerControllerB currentTrappedPlayer;

    private bool hinderingLocalPlayer;

    private const float SlowFactor = 3.5f;

    private void Update()
    {
        PlayerControllerB local = GameNetworkManager.LocalPlayer();
        if (local == null)
        {
            return;
        }
        Collider body = local.thisController != null ? (Collider)local.thisController : local.playerCollider;
        bool overlapping = false;
        foreach (Collider web in gameObject.GetComponents<Collider>())
        {
            overlapping |= web.enabled && body != null && web.bounds.Intersects(body.bounds);
        }
        if (overlapping && !local.isPlayerDead)
        {
            OnTriggerStay(body);
        }
        else if (hinderingLocalPlayer)
        {
            PlayerLeaveWeb(local);
        }
    }

    private void OnTriggerStay(Collider other)
    {
        if (hinderingLocalPlayer || other == null)
        {
            return;
        }
        PlayerControllerB player = other.GetComponentInParent<PlayerControllerB>();
        if (player == null || player != GameNetworkManager.LocalPlayer() || player.isPlayerDead)
        {
            return;
        }
        hinderingLocalPlayer = true;
        currentTrappedPlayer = player;
        player.isMovementHindered++;
        player.hinderedMultiplier *= SlowFactor;
        if (webAudio != null)
        {
            webAudio.loop = true;
            webAudio.Play();
        }
        if (mainScript != null)
        {
            mainScript.PlayerTripWebServerRpc(trapID, (int)player.playerClientId);
        }
    }

    public void PlayerLeaveWeb(PlayerControllerB playerScript)
    {
        if (!hinderingLocalPlayer)
        {
            return;
        }
        hinderingLocalPlayer = false;
        if (playerScript != null)
        {
            playerScript.isMovementHindered = Mathf.Max(0, playerScript.isMovementHindered - 1);
            playerScript.hinderedMultiplier = Mathf.Max(1f, playerScript.hinderedMultiplier / SlowFactor);
        }
        if (currentTrappedPlayer == playerScript)
        {
            currentTrappedPlayer = null;
        }
        if (webAudio != null)
        {
            webAudio.Stop();
        }
    }

    public void CallPlayerLeaveWebOnDeath()
    {
        if (hinderingLocalPlayer)
        {
            PlayerLeaveWeb(GameNetworkManager.LocalPlayer());
        }
    }

    private void OnDestroy()
    {
        CallPlayerLeaveWebOnDeath();
    }
}
