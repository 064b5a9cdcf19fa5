using System;

namespace HPBarheim.Config
{
    /// <summary>
    /// A legacy config key's type, default value and section.
    /// </summary>
    internal sealed class LegacyEntry
    {
        public readonly Type Type;
        public readonly string Default;
        public readonly string Section;

        /// <summary>
        /// Default is kept as text and is not checked against Type.
        /// </summary>
        public LegacyEntry(Type type, string def, string section)
        {
            Type = type;
            Default = def;
            Section = section;
        }
    }
}
