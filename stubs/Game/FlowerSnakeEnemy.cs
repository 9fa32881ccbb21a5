using GameNetcodeStuff;

// Stand-in for the game's FlowerSnakeEnemy (Assembly-CSharp): the Tulip snake. clingingToPlayer is
// the player it holds on to (set by a host).
public class FlowerSnakeEnemy : EnemyAI
{
    public PlayerControllerB clingingToPlayer;
}
