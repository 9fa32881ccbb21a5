using Unity.Netcode;

// Stand-in for the game's DoorLock (Assembly-CSharp): a door. The plug-in only finds doors by type
// name (FindObjectsOfType / GetComponentInParent); no member is used.
public class DoorLock : NetworkBehaviour
{
}
