// The start command: loads the plug-ins (HedgehogUtils and Silver, plus lookingglass, riskofoptions, scepter
// and hideopenedchests when named), spawns Silver in the skin named (default, future, venice, metal), with
// the Psychic Knife for the primary when `knife` is named, then reads lines:
//   spawn enemy|chest|projectile X Y Z     aim X Y Z     move X Y Z     N [primary] [secondary] [utility] [special] [jump] [sprint]
//   give ITEM [N]     super     option NAME true|false
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace SilverTheHedgehog.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var words = args.Select(a => a.ToLowerInvariant()).ToArray();
            Host.Load(words.Where(w => Host.optionalMods.Contains(w)));
            Console.WriteLine(Host.DescribeLoad());
            string skin = words.FirstOrDefault(w => !Host.optionalMods.Contains(w) && w != "knife") ?? "default";
            Host.SpawnSilver(skin, words.Contains("knife"));
            Host.Step(1);
            Console.WriteLine(Host.Describe());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0].StartsWith("#")) continue;
                try { Run(parts); }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) { Console.WriteLine("? " + line); continue; }
                Console.WriteLine("> " + line);
                Console.WriteLine(Host.Describe());
            }
            return 0;
        }

        static Vector3 Vector(string[] parts, int from) => new Vector3(F(parts[from]), F(parts[from + 1]), F(parts[from + 2]));
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static void Run(string[] parts)
        {
            switch (parts[0].ToLowerInvariant())
            {
                case "spawn":
                    var at = Vector(parts, 2);
                    if (parts[1] == "enemy") Host.SpawnEnemy(at);
                    else if (parts[1] == "chest") Host.SpawnChest(at);
                    else if (parts[1] == "projectile") Host.SpawnProjectile(at);
                    else throw new FormatException();
                    Host.Step(1);
                    break;
                case "aim": Host.aim = Vector(parts, 1); break;
                case "move": Host.move = Vector(parts, 1); break;
                case "give":
                    if (!Host.Give(parts[1], parts.Length > 2 ? int.Parse(parts[2], CultureInfo.InvariantCulture) : 1)) throw new FormatException();
                    break;
                case "super":
                    if (!Host.Super()) throw new FormatException();
                    Host.Step(1);
                    break;
                case "option":
                    if (!Host.SetOption(string.Join(" ", parts.Skip(1).Take(parts.Length - 2)), bool.Parse(parts[parts.Length - 1]))) throw new FormatException();
                    break;
                default:
                    var held = Buttons.None;
                    foreach (var word in parts.Skip(1)) held |= (Buttons)Enum.Parse(typeof(Buttons), word, true);
                    Host.Step(int.Parse(parts[0], CultureInfo.InvariantCulture), held);
                    break;
            }
        }
    }
}
