// Stand-in for the game's AISearchRoutine (Assembly-CSharp): an enemy's node search. The plug-in
// reads inProgress and sets searchWidth; EnemyAI.StopSearch ends it.
using System.Collections.Generic;
using UnityEngine;

public class AISearchRoutine
{
    public bool inProgress;
    public float searchWidth = 200f;
    public List<GameObject> unsearchedNodes = new List<GameObject>();
    public GameObject currentTargetNode;
}
