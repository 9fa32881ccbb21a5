// Stand-in for the game's SpawnableEnemyWithRarity and SpawnableItemWithRarity (Assembly-CSharp):
// the entries of a level's spawn lists (what, and how often).
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;

    public SpawnableEnemyWithRarity()
    {
    }

    public SpawnableEnemyWithRarity(EnemyType newEnemyType, int newRarity)
    {
        enemyType = newEnemyType;
        rarity = newRarity;
    }
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}
