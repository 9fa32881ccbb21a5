using UnityEngine;

// Stand-in for the game's QuickMenuManager (Assembly-CSharp): the pause menu; the plug-in reads
// whether it is open (a host sets isMenuOpen).
public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}
