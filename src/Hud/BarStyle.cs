/*
 * Holds every per-bar setting the HUD reads, as a plain mutable object. Normal and Boss each build
 * a fresh instance from the config values at call time. Size, colors and motion are set directly,
 * and the rest is delegated to the matching look section's ApplyTo. Because all fields are value
 * types, later config edits only reach instances built afterwards.
 */
using HPBarheim.Config;
using UnityEngine;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Everything that shapes one bar: look + motion, built from the live config.
    /// </summary>
    internal sealed class BarStyle
    {
        // geometry / colors
        public float Width;
        public float Height;
        public float OffsetX;
        public float OffsetY;
        public Color Background;
        public Color Hostile;
        public Color Neutral;
        public Color Friendly;

        // look
        public bool UseGradient;
        public bool Vertical;
        /// <summary>
        /// BarPatternLayer reads this flag to swap Width and Height and rotate its pattern by 90°.
        /// </summary>
        public bool FillVertical;
        public Color GradientStart;
        // The gradient spans the fill itself, whatever its amount, instead of the whole bar.
        public bool GradientOnFill;

        // motion
        public bool Phantom;
        public Color PhantomColor;
        public float PhantomDelay;
        public float PhantomSpeed;
        public float LowThreshold;
        public bool LowPulse;
        public Color LowColor;

        // border
        public float BorderThickness;
        public Color BorderColor;

        // shadow
        public float ShadowDistance;
        public float ShadowSoftness;
        public Color ShadowColor;

        // glow
        public float GlowSize;
        public Color GlowColor;

        // pattern
        public BarPattern Pattern;
        public Color PatternColor;
        /// <summary>
        /// Used only by the Segments pattern, which clamps it to 2..65 segments.
        /// </summary>
        public int PatternCount;
        /// <summary>
        /// Along with PatternFineBlocks, feeds AutoBlock when PatternHpPerBlock is zero or below.
        /// </summary>
        public int PatternMaxBlocks;
        public float PatternHpPerBlock;
        public float PatternSpacing;
        public float PatternThickness;
        public bool PatternFillOnly;
        public bool PatternFineBlocks;
        /// <summary>
        /// Shine alpha, clamped to 0..1 by the pattern layer; zero or below hides the shine.
        /// </summary>
        public float Shine;
        // Pixels between the bar's top edge and the top of the shine.
        public float ShineInset;
        public float Opacity;

        public static BarStyle Normal()
        {
            // Normal bars start with fine blocks, so AutoBlock may choose 25 or 50 HP per block.
            // The boss style leaves the flag at its default of false.
            var s = new BarStyle
            {
                Width = HPConfig.BarWidth.Value,
                Height = HPConfig.BarHeight.Value,
                OffsetX = HPConfig.BarOffsetX.Value,
                OffsetY = HPConfig.BarOffsetY.Value,
                Hostile = HPConfig.BarHostileColor.Value,
                Neutral = HPConfig.BarNeutralColor.Value,
                Friendly = HPConfig.BarFriendlyColor.Value,
                Phantom = HPConfig.EnablePhantomBar.Value,
                PhantomColor = HPConfig.PhantomColor.Value,
                PhantomDelay = HPConfig.PhantomDelay.Value,
                PhantomSpeed = HPConfig.PhantomSpeed.Value,
                LowThreshold = HPConfig.LowHealthThreshold.Value,
                LowPulse = HPConfig.LowHealthPulse.Value,
                LowColor = HPConfig.LowHealthColor.Value,
                PatternFineBlocks = true,
            };
            HPConfig.BarLook.ApplyTo(s, hpBlocksAllowed: true);
            // Assigned after ApplyTo, so this config value is the gradient start regardless of
            // what ApplyTo set.
            s.GradientStart = HPConfig.BarLook.GradientColor.Value;
            return s;
        }

        public static BarStyle Boss()
        {
            Color fill = HPConfig.BossBarFillColor.Value;
            // All three attitude colors share one fill, so a boss bar's color never depends on
            // attitude. Offsets are zero because boss bars are placed by slot, not by these
            // settings.
            var s = new BarStyle
            {
                Width = HPConfig.BossBarWidth.Value,
                Height = HPConfig.BossBarHeight.Value,
                OffsetX = 0f,
                OffsetY = 0f,
                Hostile = fill,
                Neutral = fill,
                Friendly = fill,
                Phantom = HPConfig.BossBarPhantom.Value,
                PhantomColor = HPConfig.BossBarPhantomColor.Value,
                PhantomDelay = HPConfig.BossBarPhantomDelay.Value,
                PhantomSpeed = HPConfig.BossBarPhantomSpeed.Value,
                LowThreshold = HPConfig.BossBarLowHealthThreshold.Value,
                LowPulse = HPConfig.BossBarLowHealthPulse.Value,
                LowColor = HPConfig.BossBarLowHealthColor.Value,
            };
            // HP blocks are allowed here too, as the boss look binds their settings.
            HPConfig.BossBarLook.ApplyTo(s, hpBlocksAllowed: true);
            s.GradientStart = HPConfig.BossBarLook.GradientColor.Value;
            return s;
        }
    }
}
