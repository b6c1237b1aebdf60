using RoR2;

namespace RandomEvents
{
    // The events' chat lines: a language token with its arguments, broadcast to every player.
    public static class ChatHelper
    {
        private const string PlayerColor = "f27b0c";

        public static void SendEventMessage(string token, params object[] args)
        {
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = token, paramTokens = System.Array.ConvertAll(args, arg => arg.ToString()) });
        }

        public static string GetColoredPlayerName(CharacterBody body)
        {
            PlayerCharacterMasterController player = body.master ? body.master.playerCharacterMasterController : null;
            return $"<color=#{PlayerColor}>{(player ? player.GetDisplayName() : body.name)}</color>";
        }

        // The text of a language token, as Language.GetString gives it.
        public static string Lang(this string token)
        {
            return Language.GetString(token);
        }
    }
}
