// Stand-in for the game's HUDManager (Assembly-CSharp): the player's HUD. Instance is set in Awake.
// DisplayStatusEffect and DisplayTip keep what they were asked to show in lists a host reads
// (StatusEffectsShown, TipsShown); gameOverAnimator gets the "gameOver" trigger when the local
// player dies.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class HUDManager : NetworkBehaviour
{
    /// <summary>Stand-in only: one tip as shown by DisplayTip.</summary>
    public sealed class Tip
    {
        public string Header;
        public string Body;

        public override string ToString()
        {
            return Header + ": " + Body;
        }
    }

    public static HUDManager Instance { get; set; }

    public float cadaverFilter;
    public Animator gameOverAnimator;

    /// <summary>Stand-in only: every status effect text shown, in order.</summary>
    public readonly List<string> StatusEffectsShown = new List<string>();

    /// <summary>Stand-in only: every tip shown, in order.</summary>
    public readonly List<Tip> TipsShown = new List<Tip>();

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

    public void DisplayStatusEffect(string statusEffect)
    {
        StatusEffectsShown.Add(statusEffect);
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        TipsShown.Add(new Tip { Header = headerText, Body = bodyText });
    }
}
