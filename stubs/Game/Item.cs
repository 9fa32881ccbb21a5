using UnityEngine;

// Stand-in for the game's Item (Assembly-CSharp): the asset that describes an item kind (name,
// scrap value range, prefab, resting rotation, whether it is a weapon).
public class Item : ScriptableObject
{
    public string itemName;
    public bool isDefensiveWeapon;
    public int minValue;
    public int maxValue;
    public Vector3 restingRotation;
    public GameObject spawnPrefab;
}
