// Stand-in for the game's DeadBodyInfo (Assembly-CSharp): a player's ragdoll. bodyParts are its
// rigidbodies (index 5/6 read as the hips by the plug-in). While attachedTo is set, LateUpdate keeps
// attachedLimb at attachedTo (matchPositionExactly: at once; otherwise it eases there) by moving the
// whole body, so the parts stay together. DeactivateBody shows or hides it.
using GameNetcodeStuff;
using UnityEngine;

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public int playerObjectId;
    public CauseOfDeath causeOfDeath;
    public Rigidbody[] bodyParts;
    public Rigidbody attachedLimb;
    public Transform attachedTo;
    public bool matchPositionExactly = true;
    public bool wasMatchingPosition;
    public bool canBeGrabbedBackByPlayers = true;
    public GrabbableObject grabBodyObject;
    public AudioSource bodyAudio;

    private void LateUpdate()
    {
        if (attachedTo == null || attachedLimb == null)
        {
            wasMatchingPosition = false;
            return;
        }
        Transform limb = attachedLimb.transform;
        Vector3 delta = attachedTo.position - limb.position;
        if (!matchPositionExactly)
        {
            // Eases toward the point instead of snapping (a body swinging on a rope).
            delta *= Mathf.Clamp01(Time.deltaTime * 10f);
        }
        if (limb == transform || limb.IsChildOf(transform))
        {
            transform.position += delta;
        }
        else
        {
            limb.position += delta;
        }
        if (matchPositionExactly)
        {
            limb.rotation = attachedTo.rotation;
        }
        wasMatchingPosition = true;
    }

    public void DeactivateBody(bool setActive)
    {
        gameObject.SetActive(setActive);
        if (!setActive && grabBodyObject != null)
        {
            grabBodyObject.gameObject.SetActive(false);
        }
    }
}
