using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HPBarheim.Hud
{
    /// <summary>
    /// The plugin's own icon art, embedded in HPBarheim.dll as Resources/KEY.png (a dot in the key
    /// is a folder: "Modifiers.Brutal" is Resources/Modifiers/Brutal.png). Each key is loaded once;
    /// a key without art, or art that fails to load, is remembered and gives null.
    /// </summary>
    internal static class DamageIconSprite
    {
        // Cast to int by callers, so the order must not change.
        public enum IconType { Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }

        private static readonly Dictionary<string, Sprite> _cache = new Dictionary<string, Sprite>();
        private static readonly HashSet<string> _missing = new HashSet<string>();

        public static Sprite Get(IconType t) => LoadPng(t.ToString().ToLowerInvariant());

        // Only the elements have crossed-out art of their own; the physical types are marked with
        // the overlay instead.
        public static Sprite GetImmune(IconType t) =>
            t >= IconType.Fire ? LoadPng(t.ToString().ToLowerInvariant() + "-immune") : null;

        // The hollow mark leaves the thin slash strokes visible under it.
        public static Sprite GetImmuneOverlay(bool hollow) => LoadPng(hollow ? "immune-hollow" : "immune");

        // Loads the weakness art up front, so the first enemy bar does not stall on it.
        public static void Preload()
        {
            foreach (IconType t in Enum.GetValues(typeof(IconType))) { Get(t); GetImmune(t); }
            GetImmuneOverlay(false);
            GetImmuneOverlay(true);
        }

        public static Sprite LoadPng(string key)
        {
            // A cached sprite that Unity destroyed compares equal to null and is loaded again.
            if (_cache.TryGetValue(key, out Sprite s) && s != null) return s;
            if (_missing.Contains(key)) return null;
            try
            {
                byte[] data;
                using (Stream st = typeof(DamageIconSprite).Assembly.GetManifestResourceStream("HPBarheim.Resources." + key + ".png"))
                {
                    if (st == null) throw new FileNotFoundException("no such icon in HPBarheim.dll");
                    data = new byte[st.Length];
                    st.ReadExactly(data);
                }
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "HPBarheim_" + key,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
                if (!tex.LoadImage(data)) throw new InvalidDataException("not a readable PNG");
                s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                s.name = key;
                _cache[key] = s;
                return s;
            }
            catch (Exception e)
            {
                // Remembered, so each key is tried and logged only once.
                _missing.Add(key);
                Plugin.Log.LogWarning("Icon \"" + key + "\" could not be loaded (" + e.Message + "); it is not drawn.");
                return null;
            }
        }
    }
}
