// Stand-in for the game's RagdollGrabbableObject (Assembly-CSharp): the carryable item of a dead
// body. bodyID is the player id of the body (read by the plug-in by reflection, as an int); the host
// spawns one with a player's death (PlayerControllerB.KillPlayer), the plug-in may spawn one too, and
// at Start it takes that player's deadBody as its ragdoll, as the game's does.
public class RagdollGrabbableObject : GrabbableObject
{
    public int bodyID;
    public DeadBodyInfo ragdoll;

    private void Start()
    {
        DeadBodyInfo body = StartOfRound.Instance.allPlayerScripts[bodyID].deadBody;
        if (body != null)
        {
            ragdoll = body;
            body.grabBodyObject = this;
        }
    }
}
