using System;
using System.Collections.Generic;
using MonoMod.Cil;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Mono.Cecil.Cil;

namespace RandomEvents
{
    /// <summary>
    /// Shows the malignant attraction brand on each player's opponents, to that player alone. Clients see it through their own copy of the buff list; the host's
    /// player sees it through a patch of the visual effect update.
    /// </summary>
    public static class OpponentMarks
    {
        public static void Hook()
        {
            IL.RoR2.CharacterBody.UpdateAllTemporaryVisualEffects += CharacterBody_UpdateAllTemporaryVisualEffects;
        }

        public static void Show(Func<CharacterMaster, CharacterBody, bool> isOpponent)
        {
            OpponentMarks.isOpponent = isOpponent;
            Refresh();
        }

        /// <summary>
        /// Gives every player body a view and marks the buffs of all views dirty for every client, so the brands are sent again.
        /// </summary>
        public static void Refresh()
        {
            // Views are created only on the server, because the server alone sends buff lists.
            if (isOpponent == null || !NetworkServer.active)
            {
                return;
            }

            // Drops views whose body has been destroyed, which Unity reports as null.
            views.RemoveAll(view => !view);
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                // Checking the list keeps a body at one view across repeated calls. A view that Hide
                // is still destroying is no longer in it, so the body gets a new one.
                if (body.master && body.master.playerCharacterMasterController && !views.Exists(view => view.Component == body))
                {
                    views.Add(body.gameObject.AddComponent<MarkView>());
                }
            }

            foreach (MarkView view in views)
            {
                // Sends again on every call, because the opponent test may answer differently now.
                view.SetDirtyForAll(BuffsBit);
                view.Component.MarkAllStatsDirty();
            }
        }

        public static void Hide()
        {
            if (isOpponent == null)
            {
                return;
            }

            isOpponent = null;
            foreach (MarkView view in views)
            {
                if (view)
                {
                    view.SetDirtyForAll(BuffsBit);
                    view.Component.MarkAllStatsDirty();
                    // The delay keeps the view alive long enough to send the plain list that was
                    // just marked dirty. With isOpponent now null, Apply inserts nothing.
                    UnityEngine.Object.Destroy(view, 1f);
                }
            }
            views.Clear();
        }

        private static void CharacterBody_UpdateAllTemporaryVisualEffects(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            // Placed after the HasBuff(MalignantAttractionActive) result, so that bool is ORed
            // with the host's opponent test on this body (arg 0).
            if (!cursor.TryGotoNext(
                MoveType.After,
                x => x.MatchLdsfld(typeof(RoR2.DLC4Content.Buffs), nameof(RoR2.DLC4Content.Buffs.MalignantAttractionActive)),
                x => x.MatchCallOrCallvirt<CharacterBody>(nameof(CharacterBody.HasBuff))))
            {
                // Only the host's own view loses the marks; clients still get them through their
                // views.
                Log.LogError("Could not find the soul brand in CharacterBody.UpdateAllTemporaryVisualEffects, so the host's player sees no opponent marks.");
                return;
            }

            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<bool, CharacterBody, bool>>((bool branded, CharacterBody body) => branded || IsMarkedForHost(body));
        }

        private static bool IsMarkedForHost(CharacterBody body)
        {
            if (isOpponent == null || !NetworkServer.active)
            {
                return false;
            }

            // With no local user, host is null and nothing is marked.
            PlayerCharacterMasterController host = LocalUserManager.GetFirstLocalUser()?.cachedMasterController;
            return host && host.master && !body.hasCloakBuff && isOpponent(host.master, body);
        }

        /// <summary>
        /// Adds the brand to the buff list sent to a client who sees this body as an opponent, and takes it out again afterwards.
        /// </summary>
        private class MarkView : PerClientSync.ClientView<CharacterBody>
        {
            private bool inserted;
            private int insertedAt;
            private int realCount;

            protected override void Apply(NetworkConnection client)
            {
                inserted = false;
                CharacterBody body = Component;
                BuffDef buff = RoR2.DLC4Content.Buffs.MalignantAttractionActive;
                PlayerCharacterMasterController viewer = PerClientSync.PerClient.GetPlayer(client);
                // A body that really has the buff needs nothing added. Cloaked bodies never show
                // the brand.
                if (isOpponent == null || !buff || !viewer || !viewer.master || body.HasBuff(buff) || body.hasCloakBuff || !isOpponent(viewer.master, body))
                {
                    return;
                }

                BuffIndex index = buff.buffIndex;
                int slot = 0;
                // Keeps activeBuffsList sorted by BuffIndex. Example: list [2, 5, 9] with index 7
                // gives slot 2.
                while (slot < body.activeBuffsListCount && body.activeBuffsList[slot] < index)
                {
                    slot++;
                }
                // Saves the real stack count so Restore can put it back exactly.
                realCount = body.buffs[(int)index];
                HG.ArrayUtils.ArrayInsert(ref body.activeBuffsList, ref body.activeBuffsListCount, slot, ref index);
                insertedAt = slot;
                inserted = true;
                body.buffs[(int)index] = 1;
            }

            /// <summary>
            /// Removes by the saved slot, so the list must not change between Apply and Restore.
            /// </summary>
            protected override void Restore()
            {
                if (!inserted)
                {
                    return;
                }
                CharacterBody body = Component;
                HG.ArrayUtils.ArrayRemoveAt(body.activeBuffsList, ref body.activeBuffsListCount, insertedAt);
                body.buffs[(int)RoR2.DLC4Content.Buffs.MalignantAttractionActive.buffIndex] = realCount;
                inserted = false;
            }
        }

        private static Func<CharacterMaster, CharacterBody, bool> isOpponent;
        private static readonly List<MarkView> views = new List<MarkView>();
        private const uint BuffsBit = 1u << 1;
    }
}
