using System;

namespace Example
{
    // Plays the host: loads the plug-in, starts a run, then reads lines from standard input
    // (console commands and the example's lines) and prints the log, the chat and each line's
    // answer.
    public static class Program
    {
        public static int Main(string[] args)
        {
            int players = 2;
            int seed = 0;
            string[] with = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--players":
                        players = int.Parse(args[i + 1]);
                        break;
                    case "--seed":
                        seed = int.Parse(args[i + 1]);
                        break;
                    case "--with":
                        with = args[i + 1].Split(',');
                        break;
                    default:
                        System.Console.Error.WriteLine($"Unknown option {args[i]}. Options: --players N, --seed N, --with DebugToolkit,InLobbyConfig,ShareSuite.");
                        return 1;
                }
            }
            var host = new Host(players, seed, output: System.Console.WriteLine, with: with);
            string input;
            while ((input = System.Console.ReadLine()) != null)
            {
                System.Console.WriteLine($"> {input}");
                string answer = host.Execute(input);
                if (answer.Length > 0)
                {
                    System.Console.WriteLine(answer);
                }
            }
            return 0;
        }
    }
}
