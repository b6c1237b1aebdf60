// Stand-in for the game's chat, language and console. Chat keeps every broadcast line and tells
// its listeners; Language reads the strings of the root folders its handlers add (each
// <root>/<language>/*.json holds a "strings" object of token to text) and formats them; Console
// runs the [ConCommand] methods of the loaded assemblies that build on the game.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RoR2
{
    public static class Chat
    {
        private static readonly List<string> log = new List<string>();

        public static ReadOnlyCollection<string> readOnlyLog { get; } = log.AsReadOnly();

        public static event Action<string> onChatChanged;

        public abstract class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;

            public override string ConstructChatString() => Language.GetStringFormatted(baseToken, paramTokens ?? new string[0]);
        }

        public static void SendBroadcastChat(ChatMessageBase message)
        {
            string line = message.ConstructChatString();
            log.Add(line);
            onChatChanged?.Invoke(line);
        }

        public static void Clear() => log.Clear();
    }

    public static class Language
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        private static Action<List<string>> loadedFrom;

        public static string currentLanguageName { get; set; } = "en";

        // Each handler adds a root folder of its own; the strings are read from every *.json file
        // in the root's folder for the current language, from its "strings" object.
        public static event Action<List<string>> collectLanguageRootFolders;

        // The roots are gathered anew when the handlers have changed since the last lookup.
        private static void LoadIfChanged()
        {
            if (collectLanguageRootFolders == loadedFrom)
            {
                return;
            }
            loadedFrom = collectLanguageRootFolders;
            strings.Clear();
            var roots = new List<string>();
            collectLanguageRootFolders?.Invoke(roots);
            foreach (string folder in roots.Select(root => Path.Combine(root, currentLanguageName)).Where(Directory.Exists))
            {
                foreach (string file in Directory.GetFiles(folder, "*.json"))
                {
                    foreach (KeyValuePair<string, JToken> pair in (JObject)JObject.Parse(File.ReadAllText(file))["strings"])
                    {
                        strings[pair.Key] = (string)pair.Value;
                    }
                }
            }
        }

        // A token with no string stands for itself.
        public static string GetString(string token)
        {
            LoadIfChanged();
            return strings.TryGetValue(token, out string text) ? text : token;
        }

        public static string GetStringFormatted(string token, params object[] args) => string.Format(GetString(token), args);
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ConCommandAttribute : Attribute
    {
        public string commandName;
        public string helpText;
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public string commandName;

        public int Count => userArgs.Count;

        public string this[int index] => userArgs[index];
    }

    public static class Console
    {
        private static readonly Dictionary<Assembly, List<MethodInfo>> commandsByAssembly = new Dictionary<Assembly, List<MethodInfo>>();

        // Runs one line: the command's name, then its arguments, split at spaces. An unknown
        // command, or one that throws, is answered in the log.
        public static void Submit(string line)
        {
            List<string> words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words.Count == 0)
            {
                return;
            }
            MethodInfo command = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(Commands)
                .FirstOrDefault(method => method.GetCustomAttribute<ConCommandAttribute>().commandName == words[0]);
            if (command == null)
            {
                Debug.Log($"Unknown command: {words[0]}");
                return;
            }
            try
            {
                command.Invoke(null, new object[] { new ConCommandArgs { commandName = words[0], userArgs = words.Skip(1).ToList() } });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        // Found once per assembly; only assemblies that build on the game can hold commands.
        private static List<MethodInfo> Commands(Assembly assembly)
        {
            if (!commandsByAssembly.TryGetValue(assembly, out List<MethodInfo> commands))
            {
                bool buildsOnGame = assembly.GetReferencedAssemblies().Any(name => name.Name == typeof(Console).Assembly.GetName().Name);
                commands = commandsByAssembly[assembly] = !buildsOnGame ? new List<MethodInfo>() : assembly.GetTypes()
                    .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    .Where(method => method.GetCustomAttribute<ConCommandAttribute>() != null)
                    .ToList();
            }
            return commands;
        }
    }
}
