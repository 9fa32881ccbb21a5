// Stand-in for the game's CentipedeAI (Assembly-CSharp): the Snare flea. triggeredFall (private,
// set by the plug-in by reflection) says it is dropping from the ceiling. Update and DoAIInterval are
// declared here so the plug-in's patches apply to this kind only.
public class CentipedeAI : EnemyAI
{
    private bool triggeredFall;

    public override void Update()
    {
        base.Update();
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
    }
}
