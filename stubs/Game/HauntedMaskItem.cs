// Stand-in for the game's HauntedMaskItem (Assembly-CSharp): the mask that attaches to whoever
// holds it. The plug-in finds it by type name and reads/cancels the attaching state by reflection.
using GameNetcodeStuff;
using UnityEngine;

public class HauntedMaskItem : GrabbableObject
{
    public PlayerControllerB previousPlayerHeldBy;
    public int maskTypeId;
    private bool attaching;
    private bool clampedToHead;
    private Transform currentHeadMask;

    /// <summary>Stand-in only: a host starts an attach (as holding the mask too long would).</summary>
    public void BeginAttachToPlayer(Transform headMask)
    {
        previousPlayerHeldBy = playerHeldBy;
        attaching = true;
        clampedToHead = headMask != null;
        currentHeadMask = headMask;
    }

    public void CancelAttachToPlayerOnLocalClient()
    {
        attaching = false;
        clampedToHead = false;
        if (currentHeadMask != null)
        {
            Destroy(currentHeadMask.gameObject);
            currentHeadMask = null;
        }
    }
}
