// Stand-in for the game's TimeOfDay (Assembly-CSharp): the day's weather and lighting. Instance is
// set in Awake. SetInsideLightingDimness remembers what it was asked (insideLightingDimness: 1 when
// set to full dimness, else 0) so a host can read it.
using Unity.Netcode;
using UnityEngine;

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; set; }

    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public bool insideLighting;
    public Light sunDirect;

    /// <summary>Stand-in only: the last dimness set by SetInsideLightingDimness.</summary>
    public float insideLightingDimness;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void SetInsideLightingDimness(bool doNotLerp = false, bool setDimnessToOne = false)
    {
        insideLightingDimness = setDimnessToOne ? 1f : 0f;
        if (sunDirect != null)
        {
            sunDirect.enabled = !setDimnessToOne;
        }
    }
}
