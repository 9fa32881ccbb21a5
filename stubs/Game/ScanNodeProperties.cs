using UnityEngine;

// Stand-in for the game's ScanNodeProperties (Assembly-CSharp): what the scanner shows for an
// object (header, sub text, range, node type). A data holder.
public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int maxRange;
    public int minRange;
    public int nodeType;
    public bool requiresLineOfSight = true;
    public int scrapValue;
}
