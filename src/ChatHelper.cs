using System.Linq;
using RoR2;

namespace RandomEvents
{
    // The chat lines of the events.
    public static class ChatHelper
    {
        // Broadcasts the language string of the token with the arguments filled in.
        public static void SendEventMessage(string token, params object[] args)
        {
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = token, paramTokens = args.Select(arg => arg.ToString()).ToArray() });
        }

        // A player's name as the chat shows players; any other body goes by its own name.
        public static string GetColoredPlayerName(CharacterBody body)
        {
            PlayerCharacterMasterController player = body.master ? body.master.playerCharacterMasterController : null;
            string name = player ? player.GetDisplayName() : Language.GetString(body.baseNameToken);
            return $"<color=#f4c05a>{name}</color>";
        }

        public static string GetItemNames(PickupIndex pickup)
        {
            PickupDef pickupDef = PickupCatalog.GetPickupDef(pickup);
            return pickupDef != null ? Language.GetString(pickupDef.nameToken) : "";
        }

        // The text of a language token, as Language.GetString gives it.
        public static string Lang(this string token)
        {
            return Language.GetString(token);
        }
    }
}
