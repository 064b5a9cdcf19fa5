/*
 * Declares a two-value setting whose choices are HPBarheim and PathOfValheiman.
 */
namespace HPBarheim.Config
{
    internal enum PovModifierIcons { HPBarheim, PathOfValheiman }
}
