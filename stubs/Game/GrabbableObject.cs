// Stand-in for the game's GrabbableObject and its kinds (Assembly-CSharp): an item in the world.
// isHeld / playerHeldBy say who carries it (PlayerControllerB.DropAllHeldItemsAndSync clears them);
// SetScrapValue sets scrapValue and the scan node's sub text.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld;
    public PlayerControllerB playerHeldBy;
    public float fallTime;
    public int scrapValue;

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = gameObject.GetComponentInChildren<ScanNodeProperties>();
        if (node != null)
        {
            node.scrapValue = setValueTo;
            node.subText = "Value: $" + setValueTo;
        }
    }
}

// Stand-in for the game's KnifeItem (Assembly-CSharp): the plug-in only tests `is KnifeItem`.
public class KnifeItem : GrabbableObject
{
}

// Stand-in for the game's Shovel (Assembly-CSharp): the plug-in only tests `is Shovel`.
public class Shovel : GrabbableObject
{
}
