using UnityEngine;

// Stand-in for the game's FlowermanAI (Assembly-CSharp): the Bracken. Fields the plug-in reads and
// writes (the carried body is attached to rightHandGrip by whoever picks it up); KillEnemy lets go
// of it. Update and DoAIInterval are declared here (the plug-in patches them on this class).
public class FlowermanAI : EnemyAI
{
    public Transform animationContainer;
    public Transform rightHandGrip;
    public Transform favoriteSpot;
    public DeadBodyInfo bodyBeingCarried;
    public bool carryingPlayerBody;
    public bool inKillAnimation;
    public float evadeStealthTimer;

    public override void Update()
    {
        base.Update();
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
    }

    public override void KillEnemy(bool destroy = false)
    {
        if (bodyBeingCarried != null && bodyBeingCarried.attachedTo == rightHandGrip)
        {
            bodyBeingCarried.attachedTo = null;
            bodyBeingCarried.attachedLimb = null;
        }
        bodyBeingCarried = null;
        carryingPlayerBody = false;
        base.KillEnemy(destroy);
    }
}
