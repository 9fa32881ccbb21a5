using UnityEngine;

// Stand-in for the game's EnemyType (Assembly-CSharp): the asset that describes an enemy kind.
// RoundManager.SpawnEnemyGameObject instantiates enemyPrefab; EnemyAI.KillEnemy destroys the enemy
// when destroyOnDeath is set, and HitEnemy only kills kinds that canDie.
public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool canDie = true;
    public bool destroyOnDeath;
}
