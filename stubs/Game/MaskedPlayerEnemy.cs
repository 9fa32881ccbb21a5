using GameNetcodeStuff;

// Stand-in for the game's MaskedPlayerEnemy (Assembly-CSharp): the Masked. SetMaskType remembers the
// mask (maskTypeIndex); SetSuit and SetVisibilityOfMaskedEnemy do nothing in the stand-in.
public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    public int maskTypeIndex;

    public void SetSuit(int suitId)
    {
    }

    public void SetMaskType(int maskType)
    {
        maskTypeIndex = maskType;
    }

    public void SetVisibilityOfMaskedEnemy()
    {
    }
}
