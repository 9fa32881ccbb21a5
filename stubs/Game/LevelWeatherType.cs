// Stand-in for the game's LevelWeatherType (Assembly-CSharp): a moon's weather. The plug-in compares
// ToString() with names from its config, so the names matter; -1 is deliberately not a named value
// (the plug-in uses (LevelWeatherType)(-1) as a fallback that prints as a number).
public enum LevelWeatherType
{
    None,
    DustClouds,
    Rainy,
    Stormy,
    Foggy,
    Flooded,
    Eclipsed
}
