// Stand-in for the game's chat, language and console. Chat keeps every broadcast line and tells
// its listeners; Language reads the strings of the folders it is given (a <language>.json object
// of token to text in each) and formats them; Console runs the [ConCommand] methods of the loaded
// assemblies that build on the game.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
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

        public static string currentLanguageName { get; set; } = "en";

        public static void AddLanguageFolder(string folder)
        {
            string path = Path.Combine(folder, currentLanguageName + ".json");
            foreach (KeyValuePair<string, string> pair in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)))
            {
                strings[pair.Key] = pair.Value;
            }
        }

        // A token with no string stands for itself.
        public static string GetString(string token) => strings.TryGetValue(token, out string text) ? text : token;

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
