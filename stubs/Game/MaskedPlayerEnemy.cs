using GameNetcodeStuff;

// Stand-in for the game's MaskedPlayerEnemy (Assembly-CSharp): the Masked. SetSuit / SetMaskType
// remember the suit and mask (suitID, maskTypeIndex); SetVisibilityOfMaskedEnemy works out whether
// the local player sees it (not when it mimics the living local player): visibleToLocalPlayer.
public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    public int suitID;
    public int maskTypeIndex;
    public bool visibleToLocalPlayer = true;

    public void SetSuit(int suitId)
    {
        suitID = suitId;
    }

    public void SetMaskType(int maskType)
    {
        maskTypeIndex = maskType;
    }

    public void SetVisibilityOfMaskedEnemy()
    {
        PlayerControllerB local = GameNetworkManager.LocalPlayer();
        visibleToLocalPlayer = !(mimickingPlayer != null && mimickingPlayer == local && !local.isPlayerDead);
    }
}
