using RoR2;

namespace RandomEvents
{
    // The events' chat lines: a string of the plug-in's language file, sent to everyone.
    public static class ChatHelper
    {
        // The arguments go in as the string's format values.
        public static void SendEventMessage(string token, params object[] args)
        {
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "{0}", paramTokens = new[] { Language.GetStringFormatted(token, args) } });
        }

        // The player's name, or the body's for one no player controls.
        public static string GetColoredPlayerName(CharacterBody body)
        {
            return $"<color=#{PlayerColor}>{body.GetUserName()}</color>";
        }

        private const string PlayerColor = "f0c040";
    }
}
