namespace HPBarheim.Hud
{
    /// <summary>
    /// The built in stun icon, loaded once and cached; a missing file is remembered so it is
    /// not looked up again.
    /// </summary>
    internal static class StunIconSprite
    {
        private static UnityEngine.Sprite _sprite;
        private static bool _missing;

        public static UnityEngine.Sprite Get()
        {
            if (_sprite != null) return _sprite;
            // A failed load is remembered for the whole process, so a file added later is not
            // picked up.
            if (_missing) return null;
            _sprite = DamageIconSprite.LoadPng("stun");
            if (_sprite == null) _missing = true;
            return _sprite;
        }
    }
}
