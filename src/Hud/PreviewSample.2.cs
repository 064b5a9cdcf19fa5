using HPBarheim.Compat;
using HPBarheim.Config;
using UnityEngine;

namespace HPBarheim.Hud
{
    // A made-up enemy and boss for arranging the overlay: health, stagger,
    // weaknesses, stars and modifiers all come from the preview options, so the
    // whole screen can be tried out without finding a real creature.
    internal static class PreviewSample
    {
        private static readonly DamageIconSprite.IconType[] WeakTypes =
        {
            DamageIconSprite.IconType.Fire,
            DamageIconSprite.IconType.Poison,
            DamageIconSprite.IconType.Pierce,
            DamageIconSprite.IconType.Spirit,
        };
        // Poison is shown as an immunity, the rest as weaknesses.
        private static readonly bool[] WeakImmune = { false, true, false, false };

        // The modifier options are parsed once per change, and one buffer is shared by
        // the Starlevel sprite reads, so looking them up every frame costs nothing.
        private static string _povEnemyText, _povBossText;
        /// <summary>
        /// The Read flags force a first parse even when the option text matches the null default.
        /// </summary>
        private static int _povEnemyMask, _povBossMask;
        private static bool _povEnemyRead, _povBossRead;
        private static string _slsEnemyText, _slsBossText;
        private static long _slsEnemyMask, _slsBossMask;
        private static int _slsEnemyCount, _slsBossCount;
        /// <summary>
        /// Holds at most 8 Starlevel sprites per read; the copy into the caller's buffer also stops
        /// at its length.
        /// </summary>
        private static readonly Sprite[] _slsBuf = new Sprite[8];

        public static bool EnemyOn => HPConfig.Enabled.Value && HPConfig.PreviewEnemy.Value;

        public static bool BossOn => HPConfig.Enabled.Value && HPConfig.EnableBossBar.Value
            && HPConfig.PreviewBoss.Value;
        public static bool NumbersOn => HPConfig.EnableDamageNumbers.Value
            && HPConfig.PreviewDamageNumbers.Value;

        public static string Name => HPConfig.PreviewName.Value ?? "";

        // The name the preview shows, as the Starlevel modifiers would write it.
        public static string DisplayName => StarLevelSystemSupport.PreviewName(Name, SlsEnemyMask);

        // The stars option plus one.
        public static int Level => Mathf.Max(0, HPConfig.PreviewStars.Value) + 1;
        // Never 0: a zero max shows as a death, which is not what a test is for.
        public static float MaxHealth => Mathf.Max(1f, HPConfig.PreviewMaxHealth.Value);
        /// <summary>
        /// Example: max 500 at 40 percent gives 200; percentages outside 0..100 are clamped.
        /// </summary>
        public static float Health => MaxHealth * Mathf.Clamp01(HPConfig.PreviewHealthPercent.Value / 100f);
        public static float Stagger => Mathf.Clamp01(HPConfig.PreviewStaggerPercent.Value / 100f);
        public static HudState State => HPConfig.PreviewState.Value;

        public static bool Alerted => HPConfig.PreviewAwarenessState.Value == PreviewAwareness.Alerted;
        public static bool Aware => HPConfig.PreviewAwarenessState.Value == PreviewAwareness.Aware;

        public static Vector2 EnemyScreenPoint => new Vector2(
            Screen.width * HPConfig.PreviewPositionX.Value,
            Screen.height * HPConfig.PreviewPositionY.Value);

        // How many of the four, in order; the caller grows its own set from this.
        public static int Weakness(DamageIconSprite.IconType[] types, bool[] immune)
        {
            // Never more than the caller's arrays or the four fixed types can hold, and never
            // negative.
            int n = Mathf.Clamp(HPConfig.PreviewWeaknessIcons.Value, 0, Mathf.Min(types.Length, WeakTypes.Length));
            for (int i = 0; i < n; i++) { types[i] = WeakTypes[i]; immune[i] = WeakImmune[i]; }
            return n;
        }

        // The Path of Valheiman modifier masks of the enemy and the boss, read the same way.
        public static int PovEnemyMask => PovMask(HPConfig.PreviewPovModifiers.Value,
            ref _povEnemyText, ref _povEnemyMask, ref _povEnemyRead);
        public static int PovBossMask => PovMask(HPConfig.PreviewPovBossModifiers.Value,
            ref _povBossText, ref _povBossMask, ref _povBossRead);

        private static int PovMask(string s, ref string text, ref int mask, ref bool read)
        {
            if (!PathOfValheimanModifiers.Active) return 0;
            // Parsing is skipped while the option text is unchanged, so the cached mask is reused
            // every frame.
            if (!read || s != text)
            {
                text = s; read = true;
                PathOfValheimanModifiers.ParseList(s, out mask);
            }
            return mask;
        }

        // The Starlevel modifier selection behind the two previews, parsed once per change.
        // Nothing to show without the mod.
        public static long SlsEnemyMask
        {
            get
            {
                if (!StarLevelSystemSupport.PreviewOn) return 0;
                var s = HPConfig.PreviewSlsModifiers.Value;
                // The count is parsed together with the mask, so the two always describe the same
                // text.
                if (s != _slsEnemyText)
                {
                    _slsEnemyText = s;
                    _slsEnemyCount = StarLevelSystemSupport.ParseList(s, out _slsEnemyMask);
                }
                return _slsEnemyMask;
            }
        }

        public static long SlsBossMask
        {
            get
            {
                if (!StarLevelSystemSupport.PreviewOn) return 0;
                var s = HPConfig.PreviewSlsBossModifiers.Value;
                if (s != _slsBossText)
                {
                    _slsBossText = s;
                    _slsBossCount = StarLevelSystemSupport.ParseList(s, out _slsBossMask);
                }
                return _slsBossMask;
            }
        }

        // Whether there is a modifier token to say anything about at all.
        public static bool EnemyHasModifierIcons => PovEnemyMask != 0 || (StarLevelSystemSupport.PreviewIconsOn && SlsEnemyMask != 0);
        public static bool BossHasModifierIcons => PovBossMask != 0 || (StarLevelSystemSupport.PreviewIconsOn && SlsBossMask != 0);

        // The Path of Valheiman sprites first, then the Starlevel ones in the same buffer.
        public static int EnemyModifierSprites(Sprite[] buf, out int total)
        {
            // AddPov sets total again; this first assignment only satisfies the out rule.
            total = 0;
            var n = AddPov(PovEnemyMask, buf, out total);
            return StarLevelSystemSupport.PreviewIconsOn && SlsEnemyMask != 0
                ? AddSls(SlsEnemyMask, _slsEnemyCount, buf, n, ref total) : n;
        }

        private static int AddPov(int mask, Sprite[] buf, out int total)
        {
            total = 0;
            // A zero mask adds no sprites and leaves total at 0.
            return mask != 0 ? PathOfValheimanModifiers.Sprites(mask, buf, out total) : 0;
        }

        public static int BossModifierSprites(Sprite[] buf, out int total)
        {
            var n = AddPov(PovBossMask, buf, out total);
            return StarLevelSystemSupport.PreviewIconsOn && SlsBossMask != 0
                ? AddSls(SlsBossMask, _slsBossCount, buf, n, ref total) : n;
        }

        private static int AddSls(long mask, int count, Sprite[] buf, int n, ref int total)
        {
            int m = StarLevelSystemSupport.Sprites(mask, _slsBuf);
            for (int i = 0; i < m && n < buf.Length; i++) buf[n++] = _slsBuf[i];
            // Total counts every modifier parsed, even ones dropped because the buffer was full.
            total += count;
            return n;
        }

        // The fraction of the gauge at each index, 0..1.
        public static float Ailment(int index)
        {
            // Any gauge outside the seven sample ratios, or with the mod or option off, shows
            // empty.
            if (!HPConfig.PreviewAilments.Value || index < 0 || index >= Ailments.Length
                || !PathOfValheimanSupport.Installed || !HPConfig.PathOfValheimanGauges.Value)
                return 0f;
            return Ailments[index];
        }

        // The creature's effect, or None with the mod off.
        public static CllcEffect CllcEffect => CreatureLevelControlSupport.Active ? HPConfig.PreviewCllcEffect.Value : CllcEffect.None;

        // Its infusion, or None with the mod off.
        public static CllcInfusion CllcInfusion => CreatureLevelControlSupport.Active ? HPConfig.PreviewCllcInfusion.Value : CllcInfusion.None;

        // The boss's affix, or None with the mod off.
        public static CllcAffix CllcBossAffix => CreatureLevelControlSupport.Active ? HPConfig.PreviewCllcBossAffix.Value : CllcAffix.None;

        public static string BossName => HPConfig.PreviewBossName.Value ?? "";

        // The boss bar's own stars and name.
        public static string BossDisplayName => StarLevelSystemSupport.PreviewName(BossName, SlsBossMask);
        /// <summary>
        /// Unlike Level, the boss value is the stars themselves, not plus one.
        /// </summary>
        public static int BossStars => Mathf.Max(0, HPConfig.PreviewBossStars.Value);
        public static float BossMaxHealth => Mathf.Max(1f, HPConfig.PreviewBossMaxHealth.Value);
        public static float BossHealth => BossMaxHealth * Mathf.Clamp01(HPConfig.PreviewBossHealthPercent.Value / 100f);

        // Decorative, and written so: simply invented ratios, not anyone's numbers.
        private static readonly float[] Ailments = { 1f, 0.6f, 0.3f, 0.8f, 0.5f, 0.4f, 0.7f };
    }
}
