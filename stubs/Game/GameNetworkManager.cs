// Stand-in for the game's GameNetworkManager (Assembly-CSharp): the session singleton that knows
// the local player and the save file. Instance is set in Awake; a host assigns
// localPlayerController. LocalPlayer() is the stand-ins' own look-up of it (null without a session).
using GameNetcodeStuff;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }

    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    internal static PlayerControllerB LocalPlayer()
    {
        return Instance != null ? Instance.localPlayerController : null;
    }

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
}
