/*
 * Resolves the font used by the HUD bar labels and builds the sprite used for bar glows and soft
 * shadows. Discover lists the selectable font keys: the default key first, then the .ttf and .otf
 * files found next to the plugin. Get turns a key into a TextMeshPro font asset, building it from
 * the file once and caching the result, so a file that fails to build is not tried again. Every
 * path falls back to the base font from GetBase, which is read from the enemy HUD prefab's label
 * or taken from TMP's default font. GlowSprite lazily generates one 64x64 alpha texture and caches
 * the sprite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    // Font lookup and build cache. Fonts are built from .ttf/.otf files next to
    // the plugin, fall back to the game's font and keep their source fonts referenced.
    internal static class FontProvider
    {
        /// <summary>
        /// Get maps this key, as well as a null or empty key, to the base font. Discover always
        /// puts it first, so the key list is never empty.
        /// </summary>
        public const string DefaultKey = "Default";

        // The game's own label font, taken from the enemy HUD prefab.
        private static TMP_FontAsset _vanilla;

        /// <summary>
        /// Keyed by file name as returned by Discover. A failed build is stored as null, so Get
        /// falls back without rebuilding.
        /// </summary>
        private static readonly Dictionary<string, TMP_FontAsset> _cache = new Dictionary<string, TMP_FontAsset>();
        /// <summary>
        /// Each Font created in TryBuild is added here and never removed.
        /// </summary>
        private static readonly List<Font> _sources = new List<Font>();

        /// <summary>
        /// Returns file names, not full paths; TryBuild joins them to the plugin directory again.
        /// If scanning throws, only the default key is returned.
        /// </summary>
        public static string[] Discover()
        {
            List<string> keys = new List<string> { DefaultKey };
            try
            {
                string dir = PluginDir();
                if (Directory.Exists(dir))
                {
                    List<string> found = new List<string>();
                    foreach (string f in Directory.GetFiles(dir, "*.ttf"))
                        found.Add(Path.GetFileName(f));
                    foreach (string f in Directory.GetFiles(dir, "*.otf"))
                        found.Add(Path.GetFileName(f));
                    // Only the found names are sorted, so Default stays at index 0. For example,
                    // "b.ttf" and "A.otf" come out as "A.otf", "b.ttf".
                    found.Sort(StringComparer.OrdinalIgnoreCase);
                    keys.AddRange(found);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not scan for fonts: " + e.Message);
            }
            return keys.ToArray();
        }

        // The game's own label font, falling back to the TMP default font.
        public static TMP_FontAsset GetBase()
        {
            if (_vanilla != null) return _vanilla;
            // If the HUD prefab is not ready yet, the TMP default font is cached instead and the
            // prefab is not checked again. A null result is not cached, so the next call tries
            // again.
            if (EnemyHud.instance != null && EnemyHud.instance.m_baseHud != null)
            {
                TextMeshProUGUI label = EnemyHud.instance.m_baseHud.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label != null) _vanilla = label.font;
            }
            if (_vanilla == null)
                _vanilla = TMP_Settings.defaultFontAsset;
            return _vanilla;
        }

        /// <summary>
        /// Returns null only when no base font exists. An unknown key is built once, and a failed
        /// build returns the base font.
        /// </summary>
        public static TMP_FontAsset Get(string key)
        {
            TMP_FontAsset vanilla = GetBase();
            if (vanilla == null) return null;
            if (string.IsNullOrEmpty(key) || key == DefaultKey)
                return vanilla;

            TMP_FontAsset asset;
            if (!_cache.TryGetValue(key, out asset))
            {
                asset = TryBuild(key, vanilla);
                _cache[key] = asset;
            }
            return asset != null ? asset : vanilla;
        }

        private static string PluginDir()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        private static TMP_FontAsset TryBuild(string fileName, TMP_FontAsset vanilla)
        {
            try
            {
                string path = Path.Combine(PluginDir(), fileName);
                if (!File.Exists(path))
                {
                    Plugin.Log.LogWarning("Font file not found: " + path + " (using Valheim's font).");
                    return null;
                }

                // The font is added to _sources before the asset is built, so it stays referenced
                // even if the build fails or throws.
                Font ttf = new Font(path);
                _sources.Add(ttf);
                // Samples glyphs at point size 90 with 9 px of padding into 1024x1024 SDF atlases.
                // Dynamic population adds glyphs on demand, and the final flag enables multi-atlas
                // support.
                TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(ttf,
                    90, 9, GlyphRenderMode.SDFAA, 1024, 1024, AtlasPopulationMode.Dynamic, true);
                if (asset == null)
                {
                    Plugin.Log.LogWarning("TMP could not build a font asset from " + fileName + " (using Valheim's font).");
                    return null;
                }

                asset.name = "HPBarheim_" + Path.GetFileNameWithoutExtension(fileName);
                // Uses the game label shader so custom fonts render like the game's own text. This
                // only happens when both materials exist.
                if (asset.material != null && vanilla.material != null && vanilla.material.shader != null)
                    asset.material.shader = vanilla.material.shader;
                // Characters missing from the custom file are drawn with the base font.
                asset.fallbackFontAssetTable = new List<TMP_FontAsset> { vanilla };
                Plugin.Log.LogInfo("Font loaded: " + fileName);
                return asset;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Font '" + fileName + "' failed (" + e.GetType().Name + "): " + e.Message + " (using Valheim's font).");
                return null;
            }
        }
    }

    // Radial glow sprite with a solid 24px border ring. When used as an Image's
    // sprite, Image.Type.Sliced maps that ring onto each target's own border, so
    // the glow/shadow conform to the bar's shape at any size.
    internal static class GlowSprite
    {
        /// <summary>
        /// HealthBarView divides this by a glow or softness width to set pixelsPerUnitMultiplier.
        /// The ring then stretches to that many canvas units.
        /// </summary>
        public const float BorderPx = 24f;
        private const int Size = 64;
        private static Sprite _sprite;

        public static Sprite Get()
        {
            if (_sprite != null) return _sprite;

            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "HPBarheim_Glow";
            Color32[] px = new Color32[Size * Size];
            float b = BorderPx;
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Distance of the pixel CENTER from the inner content rect
                    // (sprite border box minus the 24px border ring).
                    float dx = Mathf.Max(b - x - 0.5f, 0f, x + 0.5f - (Size - b));
                    float dy = Mathf.Max(b - y - 0.5f, 0f, y + 0.5f - (Size - b));
                    // Divides by the ring width and clamps, so corner pixels farther than 24 px
                    // from the inner rect get zero alpha.
                    float d = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / b);
                    // Cubic falloff from the inner rect out to the sprite edge.
                    float i = 1f - d;
                    // Example at x = 12, dy = 0: d = 11.5/24 ≈ 0.479, i ≈ 0.521, a ≈ 0.141, which
                    // gives alpha 36.
                    float a = i * i * i;
                    px[y * Size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(px);
            // Uploads without mipmaps and marks the texture no longer readable, so its pixels
            // cannot be read back from the CPU afterwards.
            tex.Apply(false, true);

            // The 24-px border on all four sides is what Image.Type.Sliced keeps unstretched. The
            // centre stretches to fill the target.
            _sprite = Sprite.Create(tex,
                new Rect(0f, 0f, Size, Size),
                new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect,
                new Vector4(b, b, b, b));
            return _sprite;
        }
    }
}
