// Stand-in for the game's CadaverGrowthAI (Assembly-CSharp): a growth that slows the local player.
// The plug-in finds it by type name and reads hinderingLocalPlayer (private) by reflection.
public class CadaverGrowthAI : EnemyAI
{
    private bool hinderingLocalPlayer;
}
