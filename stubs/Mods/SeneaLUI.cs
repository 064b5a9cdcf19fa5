// Stands in for SeneaL UI: only its config, whose boss panel options HP Barheim's notice reads
// ([BossBars] BossBars and BossBarsHidden).
using BepInEx;

namespace SeneaLUI
{
    [BepInPlugin("seneaL.valheim.ui", "SeneaL UI", "1.0.0")]
    public class SeneaLUI : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("BossBars", "BossBars", true, "Shows SeneaL's own boss bars.");
            Config.Bind("BossBars", "BossBarsHidden", false, "Hides SeneaL's boss bars while keeping them on.");
        }
    }
}
