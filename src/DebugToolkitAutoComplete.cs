/*
 * Adds autocompletion for the event console commands to DebugToolkit when that plugin is loaded,
 * reaching its types only by name through reflection. It builds one parser holding a random_event
 * variable that lists every event. Each command signature is then turned into a completion through
 * the attribute's non-public Parse, and the result is handed to the manager's non-public
 * RegisterCommand. Any reflection failure is logged as a warning rather than thrown.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HG;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RandomEvents {
    internal static class DebugToolkitAutoComplete {
        const string Guid = "iHarbHD.DebugToolkit";
        internal static void Register(IEnumerable<AbstractEvent> events) {

            // Returns silently when the plugin is absent or has no instance.
            if(!Chainloader.PluginInfos.TryGetValue(Guid, out var plugin) || plugin.Instance == null) {
                return;
            }
            try {
                var debugToolkit = plugin.Instance.GetType().Assembly;
                // Passing true makes GetType throw when a type is missing, so the catch below
                // handles it.
                var autoCompleteParserType = debugToolkit.GetType("DebugToolkit.AutoCompleteParser", true);
                var autoCompleteAttributeType = debugToolkit.GetType("DebugToolkit.AutoCompleteAttribute", true);
                var autoCompleteManagerType = debugToolkit.GetType("DebugToolkit.AutoCompleteManager", true);

                var parser = Activator.CreateInstance(autoCompleteParserType);
                var registerStaticVariable = autoCompleteParserType.GetMethod("RegisterStaticVariable", new[] { typeof(string), typeof(IEnumerable<string>), typeof(int) });
                registerStaticVariable.Invoke(parser, new object[] {
                    "random_event",
                    events.Select(ev => $"{ev.Id}|{ev.GetEventConfigName()}").ToList(),
                    1
                });
                var parse = autoCompleteAttributeType.GetMethod("Parse", BindingFlags.Instance | BindingFlags.NonPublic);
                var registerCommand = autoCompleteManagerType.GetMethod("RegisterCommand", BindingFlags.Static | BindingFlags.NonPublic);
                void RegisterCommand(string command, string signature) {
                    var attribute = Activator.CreateInstance(autoCompleteAttributeType, new object[] { signature });
                    var completion = parse.Invoke(attribute, new[] { parser });
                    registerCommand.Invoke(null, new object[] { command, completion });
                }
                RegisterCommand("start_event", $"Requires 1 argument: {{random_event}}");
                RegisterCommand("queue_event", $"Requires 1 argument: {{random_event}}");
                // Unlike the other two commands, stop_event also accepts the literal 'all'.
                RegisterCommand("stop_event", "Requires 1 argument: {(random_event|'all')}");


            }catch(Exception ex) {
                Log.LogWarning($"Could not add the event commands to DebugToolkit's autocompletion: {ex}");
            }
        }
    }
}
