using UnityEngine;

// Stand-in for the game's DoublewingAI (Assembly-CSharp): the Manticoil bird. KillEnemy is declared
// here (the plug-in patches it on this class): the bird stops flying and its flapping stops.
public class DoublewingAI : EnemyAI
{
    public Rigidbody birdRigidbody;
    public Animator bodyAnimator;
    public AudioSource flappingAudio;

    public override void KillEnemy(bool destroy = false)
    {
        if (bodyAnimator != null)
        {
            bodyAnimator.SetBool("flying", false);
        }
        if (flappingAudio != null)
        {
            flappingAudio.Stop();
        }
        base.KillEnemy(destroy);
    }
}
