/*
 * Declares the three states a target can have: hostile, neutral, friendly.
 */
namespace HPBarheim.Hud
{
    internal enum HudState { Hostile, Neutral, Friendly }
}
