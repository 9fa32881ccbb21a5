// Stand-in for the game's TimeOfDay (Assembly-CSharp): the day's weather and lighting. Instance is
// set in Awake. SetInsideLightingDimness turns the sun off when set to full dimness, on otherwise.
using Unity.Netcode;
using UnityEngine;

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; set; }

    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public bool insideLighting;
    public Light sunDirect;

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
        if (sunDirect != null)
        {
            sunDirect.enabled = !setDimnessToOne;
        }
    }
}
