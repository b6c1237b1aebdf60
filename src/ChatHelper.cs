using System.Linq;
using RoR2;

namespace RandomEvents
{
    // The chat lines that events send to everyone.
    public static class ChatHelper
    {
        private const string PlayerColor = "#4ea3ff";

        // The arguments go in as text, into the token's string in the players' language.
        public static void SendEventMessage(string token, params object[] args)
        {
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = token, paramTokens = args.Select(arg => arg?.ToString()).ToArray() });
        }

        public static string GetColoredPlayerName(CharacterBody body)
        {
            PlayerCharacterMasterController player = body.master ? body.master.playerCharacterMasterController : null;
            return $"<color={PlayerColor}>{(player ? player.GetDisplayName() : Util.GetBestBodyName(body.gameObject))}</color>";
        }

        public static string GetItemNames(PickupIndex pickup)
        {
            PickupDef pickupDef = PickupCatalog.GetPickupDef(pickup);
            return pickupDef != null ? Language.GetString(pickupDef.nameToken) : "";
        }
    }
}
