// Stand-in for the game's RagdollGrabbableObject (Assembly-CSharp): the carryable item of a dead
// body. bodyID is the player id of the body (read by the plug-in by reflection, as an int);
// PlayerControllerB.SpawnDeadBody makes one when StartOfRound has a ragdollGrabbableObjectPrefab.
public class RagdollGrabbableObject : GrabbableObject
{
    public int bodyID;
    public DeadBodyInfo ragdoll;
}
