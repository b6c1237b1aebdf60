// Stand-in for the DebugToolkit mod: a plug-in that keeps the console command completions other
// mods give it. A completion signature names, in braces, the argument's choices: variables
// registered on a parser, and quoted literals, separated by '|'. The kept completions are logged,
// one line a command, as the example's view of them.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;

namespace DebugToolkit
{
    [BepInPlugin("iHarbHD.DebugToolkit", "DebugToolkit", "1.0.0")]
    public class DebugToolkit : BaseUnityPlugin
    {
        internal static DebugToolkit instance;

        private void Awake()
        {
            instance = this;
            AutoCompleteManager.commands.Clear();
        }

        internal void Report(string line) => Logger.LogInfo(line);
    }

    public class AutoCompleteParser
    {
        internal readonly Dictionary<string, List<string>> variables = new Dictionary<string, List<string>>();

        public void RegisterStaticVariable(string name, IEnumerable<string> values, int priority)
        {
            variables[name] = values.ToList();
        }
    }

    public class AutoCompleteAttribute
    {
        private readonly string signature;

        public AutoCompleteAttribute(string signature)
        {
            this.signature = signature;
        }

        // The choices of each braced argument, in order. An unknown variable has no choices.
        internal List<List<string>> Parse(AutoCompleteParser parser)
        {
            return Regex.Matches(signature, @"\{\(?([^{}()]*)\)?\}").Cast<Match>()
                .Select(argument => argument.Groups[1].Value.Split('|')
                    .SelectMany(choice => choice.StartsWith("'") ? new List<string> { choice.Trim('\'') } : parser.variables.TryGetValue(choice, out List<string> values) ? values : new List<string>())
                    .ToList())
                .ToList();
        }
    }

    public static class AutoCompleteManager
    {
        internal static readonly Dictionary<string, List<List<string>>> commands = new Dictionary<string, List<List<string>>>();

        internal static void RegisterCommand(string command, List<List<string>> completion)
        {
            commands[command] = completion;
            DebugToolkit.instance?.Report($"Completions for {command}: {string.Join(" ", completion.Select(choices => string.Join(", ", choices)))}");
        }
    }
}
