// Stand-in for the game's CauseOfDeath (Assembly-CSharp): how a player died. Unknown comes first,
// so a default value is Unknown; the plug-in names Gunshots, Kicking, Mauling, Strangulation,
// Suffocation, Crushing and Drowning.
public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
    Drowning,
    Abandoned,
    Electrocution,
    Kicking
}
