using UnityEngine;

// Stand-in for the game's HoarderBugAI (Assembly-CSharp): the Hoarding bug. Fields the plug-in reads
// (nest, held item, grab target); Update, DoAIInterval and LateUpdate are declared here (the plug-in
// patches them on this class) and do nothing beyond the base enemy.
public class HoarderBugAI : EnemyAI
{
    public Transform animationContainer;
    public Vector3 nestPosition;
    public GrabbableObject heldItem;
    public GameObject grabTarget;

    public override void Start()
    {
        base.Start();
        if (nestPosition == Vector3.zero)
        {
            nestPosition = transform.position;
        }
    }

    public override void Update()
    {
        base.Update();
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
    }

    private void LateUpdate()
    {
        if (heldItem != null && animationContainer != null && !isEnemyDead)
        {
            heldItem.transform.position = animationContainer.position + Vector3.up * 0.5f;
        }
    }
}
