// Stands in for Zen Targeting: only its config, whose target panel options HP Barheim's notice reads
// ([UI] Target HUD - Show Name / Show Stars / Show Health).
using BepInEx;

namespace ZenTargeting
{
    [BepInPlugin("ZenDragon.ZenTargeting", "Zen Targeting", "1.0.0")]
    public class ZenTargeting : BaseUnityPlugin
    {
        private void Awake()
        {
            foreach (string part in new[] { "Name", "Stars", "Health" })
                Config.Bind("UI", "Target HUD - Show " + part, true, "Shows the target's " + part.ToLowerInvariant() + " in the panel at the top of the screen.");
        }
    }
}
