// Starts HP Barheim as BepInEx and the game would and runs a scenario from a file or standard input:
//   dotnet run --project stubs/Host -- [--dir GAME_DIR] [--mods cllc,sls,pov,talent,seneal,zen] [SCENARIO]
// Commands, one a line ('#' starts a comment):
//   player X Y Z | look X Y Z | spawn ID NAME MAXHP LEVEL X Y Z [boss] [tamed] [passive] [height=H]
//   resist ID TYPE MODIFIER | wall X Y Z SX SY SZ | hit ID AMOUNT [TYPE] | heal ID AMOUNT | text ID TYPE VALUE
//   alert ID | target ID | stagger ID | kill ID | zdo ID KEY VALUE | set KEY VALUE | cm ["BUTTON" [TEXT]]
//   wait SECONDS | show | quit          (ID "player" is the local player)
using System;
using System.IO;

namespace HPBarheim.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dir = null, mods = null, file = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--dir" && i + 1 < args.Length) dir = args[++i];
                else if (args[i] == "--mods" && i + 1 < args.Length) mods = args[++i];
                else file = args[i];
            }
            using TextReader input = file != null ? new StreamReader(file) : Console.In;
            using var game = new Game(dir, mods);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                Console.Write(game.Do(line));
                if (line == "quit") break;
            }
            return 0;
        }
    }
}
