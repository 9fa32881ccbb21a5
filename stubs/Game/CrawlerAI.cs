// Stand-in for the game's CrawlerAI (Assembly-CSharp): the Thumper. Update and DoAIInterval are
// declared here so the plug-in's patches apply to this kind only.
public class CrawlerAI : EnemyAI
{
    public override void Update()
    {
        base.Update();
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
    }
}
