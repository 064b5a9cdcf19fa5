/*
 * Declares the enumerations that config settings hold, covering text style, alignment, bar layout
 * and pattern, anchoring, health-bar visibility, modifier display and presets.
 */
namespace HPBarheim.Config
{
    /// <summary>
    /// Values combine as flags, such as Bold | Italic = 3; UpperCase and SmallCaps sit at 16 and
    /// 32, so 4 and 8 are unused.
    /// </summary>
    [System.Flags]
    internal enum TextStyle { None = 0, Bold = 1, Italic = 2, UpperCase = 16, SmallCaps = 32 }

    internal enum HAlign { Left, Center, Right }
    internal enum BarOrientation { Horizontal, Vertical }
    internal enum GradientDirection { Horizontal, Vertical }
    internal enum EdgeAlign { Start, Center, End }
    internal enum BarPattern { None, Segments, HpBlocks, Stripes, Diagonal, DiagonalReverse, Chevrons, Diamonds }
    internal enum BarPos { Above, Below, Inside, Left, Right }
    internal enum AnchorTo { Bar, Name }
    internal enum BarSide { Below, Above, Left, Right, Center }
    internal enum NameSide { Below, Above, Left, Right }
    internal enum HSide { Left, Right, Above }
    internal enum AilmentBarLayout { Horizontal, Vertical }
    internal enum CllcShow { LikeCLLC, Show, Hide }
    internal enum IndicatorAnchor { Name, Bar, Free }
    /// <summary>Which enemies carry a health bar: the targeted one, every damaged one, or all.</summary>
    internal enum HealthBarMode { Targeted, Damaged, Always }
    /// <summary>
    /// StarLevelSystemSupport reads these modes: Icons draws modifier icons and shows the localized
    /// base name, Name adds modifier words in previews, Both draws icons and adds words, None shows
    /// the base name with neither.
    /// </summary>
    internal enum SlsModifierDisplay { Icons, Name, Both, None }

    internal enum CllcInfusion { None, Lightning, Fire, Frost, Poison, Chaos, Spirit }

    internal enum CllcAffix
    {
        None, Reflective, Shielded, Mending, Summoner, Elementalist, Enraged, Twin, Sturdy, Godlike
    }

    internal enum CllcEffect
    {
        None, Aggressive, Quick, Regenerating, Curious, Splitting, Armored
    }

    internal enum CllcEffectDisplay
    {
        LikeCLLC,
        Color,
        Text,
        Both,
        None,
    }

    internal enum BossHpTextMode
    {
        CurrentAndMax,
        Current,
        Percent,
        CurrentAndPercent,
    }

    internal enum PreviewAwareness
    {
        None,
        Alerted,
        Aware,
    }

    internal enum BossPreset
    {
        Default,
        Obsidian,
        Wraith,
        Glacial,
        Verdant,
    }

    internal enum HudPreset
    {
        Default,
        Default_Variant1,
        Default_Variant2,
        Default_Variant3,
        Default_Variant4,
        Minimalist,
        Minimalist_Variant1,
        Minimalist_Variant2,
        Minimalist_Variant3,
        Minimalist_Variant4,
        Full,
        Full_Variant1,
        Full_Variant2,
        Full_Variant3,
        Full_Variant4,
    }
}
