// Stand-in for the game's SandWormAI (Assembly-CSharp): the Earth leviathan. emerged /
// inEmergingState say whether it is above ground (set by a host).
public class SandWormAI : EnemyAI
{
    public bool emerged;
    public bool inEmergingState;
}
