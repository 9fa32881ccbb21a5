using UnityEngine;

// Stand-in for the game's OccludeAudio (Assembly-CSharp): muffles an audio source; the plug-in
// overrides its low-pass value. A data holder.
public class OccludeAudio : MonoBehaviour
{
    public bool overridingLowPass;
    public float lowPassOverride = 20000f;
}
