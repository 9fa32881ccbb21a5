using System.Collections.Generic;

// Stand-in for the game's SelectableLevel (Assembly-CSharp): a moon. The plug-in reads its name,
// weather and spawn lists, and adds its spider to OutsideEnemies when the level loads.
public class SelectableLevel : UnityEngine.ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public int levelID;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public bool spawnEnemiesAndScrap = true;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
}
