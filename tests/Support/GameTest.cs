// The plugin keeps its state in statics, so tests run one at a time, each on a Game of its own.
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HPBarheim.Tests
{
    // Lines of a host "show".
    internal static class Shown
    {
        public static string Line(string screen, string part) => screen.Split('\n').FirstOrDefault(l => l.Contains(part)) ?? "";
        public static int Count(string screen, string part) => screen.Split('\n').Count(l => l.Contains(part));
        // The screen position (x, y) of the first line with the part.
        public static int[] Pos(string screen, string part) =>
            Regex.Match(Line(screen, part), @"\((-?\d+),(-?\d+)\)").Groups.Values.Skip(1).Select(v => int.Parse(v.Value)).ToArray();
    }
}
