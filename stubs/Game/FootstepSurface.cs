using UnityEngine;

// Stand-in for the game's FootstepSurface (Assembly-CSharp): a ground kind (by tag) and its sounds.
public class FootstepSurface
{
    public string surfaceTag;
    public AudioClip[] clips;
    public AudioClip hitSurfaceSFX;
    public AudioClip[] jumpLandSFX;
}
