// Stand-in for the game's RoundManager (Assembly-CSharp): the level's singleton. Instance is set in
// Awake. LoadNewLevel sets currentLevel; FinishGeneratingNewLevelClientRpc (the level is generated)
// does nothing itself; SpawnEnemyGameObject makes an enemy from its EnemyType
// on the ground and spawns it; GetNavMeshPosition samples the NavMesh; GetOutsideAINodes collects
// the "OutsideAINode" objects.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; set; }

    public SelectableLevel currentLevel;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public GameObject[] outsideAINodesUnordered = new GameObject[0];
    public GameObject mapPropsContainer;
    public Transform spawnedScrapContainer;
    public float scrapValueMultiplier = 1f;
    public int totalScrapValueInLevel;
    public bool GotNavMeshPositionResult;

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

    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        if (StartOfRound.Instance != null)
        {
            StartOfRound.Instance.randomMapSeed = randomSeed;
        }
    }

    public void FinishGeneratingNewLevelClientRpc()
    {
    }

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default(NavMeshHit), float sampleRadius = 5f, int areaMask = -1)
    {
        if (NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask))
        {
            GotNavMeshPositionResult = true;
            return navMeshHit.position;
        }
        GotNavMeshPositionResult = false;
        return pos;
    }

    /// <summary>Fills outsideAINodesUnordered with the objects tagged "OutsideAINode" (when it is
    /// empty, or always with forceUpdate) and outsideAINodes with them nearest-to-the-ship first.</summary>
    public void GetOutsideAINodes(bool forceUpdate = false)
    {
        if (!forceUpdate && outsideAINodes != null && outsideAINodes.Length > 0)
        {
            return;
        }
        GameObject[] found = GameObject.FindGameObjectsWithTag("OutsideAINode");
        outsideAINodesUnordered = found;
        var ordered = new List<GameObject>(found);
        Vector3 ship = StartOfRound.Instance != null && StartOfRound.Instance.elevatorTransform != null
            ? StartOfRound.Instance.elevatorTransform.position
            : Vector3.zero;
        ordered.Sort((a, b) => Vector3.Distance(ship, a.transform.position).CompareTo(Vector3.Distance(ship, b.transform.position)));
        outsideAINodes = ordered.ToArray();
    }

    /// <summary>
    /// Server only. Makes the enemy of enemyType (or of the level's Enemies[enemyNumber]) on the
    /// NavMesh ground at spawnPosition facing yRot, spawns its NetworkObject and adds it to
    /// SpawnedEnemies. Returns its reference (default when nothing spawned).
    /// </summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (!GameRpc.IsServer)
        {
            return default(NetworkObjectReference);
        }
        if (enemyType == null && currentLevel != null && enemyNumber >= 0 && enemyNumber < currentLevel.Enemies.Count)
        {
            enemyType = currentLevel.Enemies[enemyNumber].enemyType;
        }
        if (enemyType == null || enemyType.enemyPrefab == null)
        {
            return default(NetworkObjectReference);
        }
        Vector3 pos = GetNavMeshPosition(spawnPosition, default(NavMeshHit), 5f);
        GameObject go = Instantiate(enemyType.enemyPrefab, pos, Quaternion.Euler(0f, yRot, 0f));
        NetworkObject no = go.GetComponentInChildren<NetworkObject>();
        if (no == null)
        {
            no = go.AddComponent<NetworkObject>();
        }
        no.Spawn(destroyWithScene: true);
        EnemyAI ai = go.GetComponentInChildren<EnemyAI>();
        if (ai != null)
        {
            if (ai.enemyType == null)
            {
                ai.enemyType = enemyType;
            }
            if (!SpawnedEnemies.Contains(ai))
            {
                SpawnedEnemies.Add(ai);
            }
        }
        return no;
    }

    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        if (spawnedScrap == null || allScrapValue == null)
        {
            return;
        }
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
        {
            if (spawnedScrap[i].TryGet(out NetworkObject no))
            {
                GrabbableObject item = no.GetComponent<GrabbableObject>();
                if (item != null)
                {
                    item.SetScrapValue(allScrapValue[i]);
                }
            }
        }
    }
}
