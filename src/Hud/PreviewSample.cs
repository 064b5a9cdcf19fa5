/*
 * Supplies made-up enemy and boss values for the HUD's config preview. Every property rereads the
 * mod config on each access, clamping numbers into usable ranges. Modifier lists are parsed into
 * masks, which are cached until their config string changes. The sprite helpers fill a caller's
 * buffer in a fixed order: PathOfValheimanModifiers icons, then StarLevelSystemSupport icons, then
 * CreatureLevelControlSupport icons. The enemy pass also records where the CLLC effect/infusion
 * pair splits.
 */
using HPBarheim.Compat;
using HPBarheim.Config;
using UnityEngine;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Demo values behind the config-preview toggles. Names/levels/max/cllc/pov/weakness look
    /// like real creatures via the same setters as live; health stays % so it drains exactly
    /// like one (drag in game). Aggregator only reads mod config; consumers read <see cref="EnemyOn"/>.
    /// </summary>
    internal static class PreviewSample
    {
        public static bool EnemyOn => HPConfig.Enabled.Value && HPConfig.PreviewEnemy.Value;
        public static bool BossOn => HPConfig.Enabled.Value && HPConfig.EnableBossBar.Value
            && HPConfig.PreviewBoss.Value;
        /// <summary>
        /// Unlike the two bar toggles, this does not check HPConfig.Enabled, so the damage-number
        /// preview depends only on its own two settings.
        /// </summary>
        public static bool NumbersOn => HPConfig.EnableDamageNumbers.Value
            && HPConfig.PreviewDamageNumbers.Value;

        /// <summary>
        /// The ?? "" fallback keeps a null config string from reaching PreviewName.
        /// </summary>
        public static string Name => HPConfig.PreviewName.Value ?? "";
        public static string DisplayName =>
            StarLevelSystemSupport.PreviewName(Name, SlsEnemyMask);
        /// <summary>
        /// Stars are shifted to a level: 0 stars gives level 1 and 2 stars gives level 3. A
        /// negative star count clamps to level 1.
        /// </summary>
        public static int Level => Mathf.Max(0, HPConfig.PreviewStars.Value) + 1;
        /// <summary>
        /// The floor of 1 means a zero or negative config value still yields a positive maximum.
        /// </summary>
        public static float MaxHealth => Mathf.Max(1f, HPConfig.PreviewMaxHealth.Value);
        /// <summary>
        /// The percent is clamped to 0..100 before scaling. With max 500 and 40%, Health is 200;
        /// 150% gives 500 and -10% gives 0.
        /// </summary>
        public static float Health => MaxHealth
            * Mathf.Clamp01(HPConfig.PreviewHealthPercent.Value / 100f);
        public static float Stagger =>
            Mathf.Clamp01(HPConfig.PreviewStaggerPercent.Value / 100f);

        public static HudState State => HPConfig.PreviewState.Value;

        public static bool Alerted =>
            HPConfig.PreviewAwarenessState.Value == PreviewAwareness.Alerted;

        public static bool Aware =>
            HPConfig.PreviewAwarenessState.Value == PreviewAwareness.Aware;

        /// <summary>
        /// The position values are screen fractions: 0.5 and 0.25 on a 1920x1080 screen give (960,
        /// 270).
        /// </summary>
        public static Vector2 EnemyScreenPoint =>
            new Vector2(Screen.width * HPConfig.PreviewPositionX.Value,
                        Screen.height * HPConfig.PreviewPositionY.Value);

        /// <summary>
        /// Parallel by index to WeakImmune; Weakness copies their first n entries together.
        /// </summary>
        private static readonly DamageIconSprite.IconType[] WeakTypes =
        {
            DamageIconSprite.IconType.Fire, DamageIconSprite.IconType.Poison,
            DamageIconSprite.IconType.Pierce, DamageIconSprite.IconType.Spirit,
            DamageIconSprite.IconType.Lightning, DamageIconSprite.IconType.Frost,
            DamageIconSprite.IconType.Slash, DamageIconSprite.IconType.Blunt,
            DamageIconSprite.IconType.Chop, DamageIconSprite.IconType.Pickaxe,
        };
        // Poison, Chop and Pickaxe immune; the rest weak.
        private static readonly bool[] WeakImmune =
        {
            false, true, false, false, false, false, false, false, true, true,
        };

        /// <summary>Up to the clamped weakness cap of demo icons (same buffers as live).</summary>
        public static int Weakness(DamageIconSprite.IconType[] types, bool[] immune)
        {
            // n is the preview count clamped to the smallest of the caller's buffer, the ten
            // samples and WeaknessIconMax. For example, preview 12, buffer 8 and max 6 give 6.
            int n = Mathf.Clamp(HPConfig.PreviewWeaknessIcons.Value, 0,
                Mathf.Min(types.Length, WeakTypes.Length, HPConfig.WeaknessIconMax.Value));
            // Only slots below n are written; the rest of the caller's arrays keep whatever they
            // held.
            for (int i = 0; i < n; i++) { types[i] = WeakTypes[i]; immune[i] = WeakImmune[i]; }
            return n;
        }

        public static int PovEnemyMask =>
            PovMask(HPConfig.PreviewPovModifiers.Value, ref _povEnemyText, ref _povEnemyMask, ref _povEnemyRead);
        public static int PovBossMask =>
            PovMask(HPConfig.PreviewPovBossModifiers.Value, ref _povBossText, ref _povBossMask, ref _povBossRead);

        private static string _povEnemyText, _povBossText;
        private static int _povEnemyMask, _povBossMask;
        private static bool _povEnemyRead, _povBossRead;

        /// <summary>
        /// Returns 0 while PathOfValheimanModifiers is inactive, without touching the cache. The
        /// read flag forces a first parse even when the config string is null and so equals the
        /// null cached text.
        /// </summary>
        private static int PovMask(string s, ref string text, ref int mask, ref bool read)
        {
            if (!PathOfValheimanModifiers.Active)
                return 0;
            if (!read || s != text)
            {
                text = s;
                read = true;
                PathOfValheimanModifiers.ParseList(s, out mask);
            }
            return mask;
        }

        public static long SlsEnemyMask
        {
            get
            {
                // Returns 0 while the preview is off, leaving the cached text, mask and count as
                // they were.
                if (!StarLevelSystemSupport.PreviewOn)
                    return 0L;
                string s = HPConfig.PreviewSlsModifiers.Value;
                // There is no read flag here, so a null first string matches the null cache and
                // leaves mask and count at 0.
                if (s != _slsEnemyText)
                {
                    _slsEnemyText = s;
                    // ParseList's return value is kept as the count that AddSls adds to the
                    // caller's total.
                    _slsEnemyCount = StarLevelSystemSupport.ParseList(s, out _slsEnemyMask);
                }
                return _slsEnemyMask;
            }
        }
        public static long SlsBossMask
        {
            get
            {
                if (!StarLevelSystemSupport.PreviewOn)
                    return 0L;
                string s = HPConfig.PreviewSlsBossModifiers.Value;
                if (s != _slsBossText)
                {
                    _slsBossText = s;
                    _slsBossCount = StarLevelSystemSupport.ParseList(s, out _slsBossMask);
                }
                return _slsBossMask;
            }
        }

        private static string _slsEnemyText, _slsBossText;
        private static long _slsEnemyMask, _slsBossMask;
        private static int _slsEnemyCount, _slsBossCount;

        /// <summary>True when an enabled modifier source exists for this bar; the line
        /// (row, pairing gap, badge) shows only then, keeping plain levels compact.</summary>
        public static bool EnemyHasModifierIcons =>
            PovEnemyMask != 0
              || (StarLevelSystemSupport.PreviewIconsOn && SlsEnemyMask != 0L)
              || (CreatureLevelControlSupport.IconsOn
                    && (CllcEffect != CllcEffect.None || CllcInfusion != CllcInfusion.None));

        /// <summary>
        /// The boss check only looks at the boss affix; CLLC effect and infusion are enemy-only.
        /// </summary>
        public static bool BossHasModifierIcons =>
            PovBossMask != 0
              || (StarLevelSystemSupport.PreviewIconsOn && SlsBossMask != 0L)
              || (CreatureLevelControlSupport.IconsOn && CllcBossAffix != CllcAffix.None);

        /// <summary>PovM, then SLS icons, then CLLC (the live order); fills the caller's
        /// buffer like live. <see cref="EnemyCllcPairAt"/>: preview-only split point between
        /// the double pair's own two icons, so no read ever parses the live string mid-preview.
        /// A stale index only shifts the double's draw gap by a pixel or two.</summary>
        public static int EnemyCllcPairAt = -1;

        /// <summary>
        /// Total and the pair index are reset first. AddPov writes from slot 0, and each later
        /// source appends from n. The return value is the filled prefix of buf, and total sums the
        /// counts each source reports.
        /// </summary>
        public static int EnemyModifierSprites(Sprite[] buf, out int total)
        {
            total = 0;
            EnemyCllcPairAt = -1;
            int n = AddPov(PovEnemyMask, buf, out total);
            if (StarLevelSystemSupport.PreviewIconsOn && SlsEnemyMask != 0L)
                n = AddSls(SlsEnemyMask, _slsEnemyCount, buf, n, ref total);
            if (CreatureLevelControlSupport.IconsOn)
            {
                int before = n;
                n = CreatureLevelControlSupport.Sprites(CllcEffect, CllcInfusion, CllcAffix.None, buf, n, ref total);
                // The split is recorded only when both effect and infusion are set and CLLC
                // appended at least two sprites. With before = 3, the pair splits at index 4,
                // between the two CLLC icons.
                if (CllcEffect != CllcEffect.None && CllcInfusion != CllcInfusion.None && n - before >= 2)
                    EnemyCllcPairAt = before + 1;
            }
            return n;
        }

        private static int AddPov(int mask, Sprite[] buf, out int total)
        {
            total = 0;
            // An empty mask yields no sprites and a total of 0 without calling the sprite lookup.
            return mask == 0 ? 0 : PathOfValheimanModifiers.Sprites(mask, buf, out total);
        }

        public static int BossModifierSprites(Sprite[] buf, out int total)
        {
            // The boss pass leaves EnemyCllcPairAt untouched. Its CLLC call passes no effect or
            // infusion, only the boss affix.
            int n = AddPov(PovBossMask, buf, out total);
            if (StarLevelSystemSupport.PreviewIconsOn && SlsBossMask != 0L)
                n = AddSls(SlsBossMask, _slsBossCount, buf, n, ref total);
            if (CreatureLevelControlSupport.IconsOn)
                n = CreatureLevelControlSupport.Sprites(CllcEffect.None, CllcInfusion.None, CllcBossAffix, buf, n, ref total);
            return n;
        }

        /// <summary>
        /// Scratch space shared by both bars, so at most 8 sprites come from one AddSls call.
        /// </summary>
        private static readonly Sprite[] _slsBuf = new Sprite[8];
        private static int AddSls(long mask, int count, Sprite[] buf, int n, ref int total)
        {
            int c = StarLevelSystemSupport.Sprites(mask, _slsBuf);
            // Copying stops when the caller's buffer is full. The total still grows by the full
            // parsed count, so total can exceed the sprites actually written.
            for (int i = 0; i < c && n < buf.Length; i++) buf[n++] = _slsBuf[i];
            total += count;
            return n;
        }

        // Sample Dazed/Wet/Scorched/Soaked/Fumbling/Slowed/Flurry, declaration order;
        // any later index stays 0.
        private static readonly float[] Ailments = { 1f, 0.6f, 0.3f, 0.8f, 0.5f, 0.4f, 0.7f };

        public static float Ailment(int index)
        {
            // Returns 0 unless ailment preview is on, the index is within the seven samples,
            // PathOfValheimanSupport is installed and its gauges are enabled. Index 3 gives 0.8;
            // index 7 gives 0.
            if (!HPConfig.PreviewAilments.Value || index < 0 || index >= Ailments.Length
                || !PathOfValheimanSupport.Installed || !HPConfig.PathOfValheimanGauges.Value)
                return 0f;
            return Ailments[index];
        }

        /// <summary>CLLC preview source on top of live: toggle off -> None, so eg
        /// BossHasModifierIcons can't keep the row for a disabled affix.</summary>
        public static CllcEffect CllcEffect => CreatureLevelControlSupport.Active
            ? HPConfig.PreviewCllcEffect.Value : CllcEffect.None;

        /// <summary>
        /// Same gate as CllcEffect: the infusion is None while CreatureLevelControlSupport is
        /// inactive.
        /// </summary>
        public static CllcInfusion CllcInfusion => CreatureLevelControlSupport.Active
            ? HPConfig.PreviewCllcInfusion.Value : CllcInfusion.None;

        /// <summary>
        /// While CLLC is inactive this is None, so BossHasModifierIcons and BossModifierSprites
        /// ignore the configured affix.
        /// </summary>
        public static CllcAffix CllcBossAffix => CreatureLevelControlSupport.Active
            ? HPConfig.PreviewCllcBossAffix.Value : CllcAffix.None;

        // -- Boss preview ---------------------------------------------------------
        public static string BossName => HPConfig.PreviewBossName.Value ?? "";
        /// <summary>
        /// SlsBossMask is 0 while the SLS preview is off, which is then passed to PreviewName.
        /// </summary>
        public static string BossDisplayName =>
            StarLevelSystemSupport.PreviewName(BossName, SlsBossMask);
        /// <summary>
        /// Unlike Level, boss stars are not shifted: 0 stays 0, and negatives clamp to 0.
        /// </summary>
        public static int BossStars => Mathf.Max(0, HPConfig.PreviewBossStars.Value);
        public static float BossMaxHealth => Mathf.Max(1f, HPConfig.PreviewBossMaxHealth.Value);
        /// <summary>
        /// Same percent scaling as Health: max 2000 at 25% gives 500.
        /// </summary>
        public static float BossHealth => BossMaxHealth
            * Mathf.Clamp01(HPConfig.PreviewBossHealthPercent.Value / 100f);
    }
}
