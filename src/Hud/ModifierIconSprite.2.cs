using System.Collections.Generic;
using UnityEngine;

namespace HPBarheim.Hud
{
    // Icons for the modifiers a creature carries, loaded by key through
    // DamageIconSprite.LoadPng and cached; null when a PNG is missing or unreadable.
    internal static class ModifierIconSprite
    {
        private static readonly Dictionary<string, Sprite> _cache = new Dictionary<string, Sprite>();
        private static readonly HashSet<string> _missing = new HashSet<string>();

        // Path of Valheiman's modifiers, keyed by name: "Buffed" -> "PovModifiers.Buffed".
        public static Sprite GetPov(string name) => Load("PovModifiers." + name);

        public static Sprite Get(string name) => Load("Modifiers." + name);

        // A key that failed once is remembered and not loaded again.
        private static Sprite Load(string key)
        {
            // A destroyed sprite reads as null and is loaded again.
            if (_cache.TryGetValue(key, out var cached) && cached != null) return cached;
            if (_missing.Contains(key)) return null;

            cached = DamageIconSprite.LoadPng(key);
            if (cached != null) _cache[key] = cached;
            else _missing.Add(key);
            return cached;
        }
    }
}
