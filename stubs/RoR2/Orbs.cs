// Stand-in for the game's orbs: OrbManager sends an orb from its origin to its target. Orbs are
// drawn by the renderer; the vine orb the mod sends carries no debuffs, so it changes nothing here.
using System.Collections.Generic;

namespace RoR2.Orbs
{
    public class Orb
    {
        public UnityEngine.Vector3 origin;
        public HurtBox target;
    }

    public class ItemTransferOrb : Orb
    {
        public ItemIndex itemIndex;
        public System.Action<ItemTransferOrb> onArrival;
    }

    public class VineOrb : Orb
    {
        public List<SplitDebuffInformation> splitDebuffInformation;

        public class SplitDebuffInformation
        {
        }
    }

    public class OrbManager
    {
        public static OrbManager instance { get; } = new OrbManager();

        public void AddOrb(Orb orb)
        {
        }
    }
}
