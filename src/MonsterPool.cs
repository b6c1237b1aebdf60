/*
 * Keeps an ordered list of per-event changes to the current stage's monster selection. Filter and
 * Replace add a change, Restore drops one, and each add or drop rebuilds the changed selection
 * from the saved original. The SetNextSpawnAsBoss hook puts the original back only for the length
 * of the original call, so boss picks ignore the changes. The state is tied to one
 * ClassicStageInfo and to the selection last written to it. If either no longer matches, the next
 * Add starts over from the stage's current selection.
 */
using RoR2;
using System.Collections.Generic;

namespace RandomEvents
{
    /// <summary>
    /// Lets events filter or replace the current stage's monster pool, keeping the original pool for boss spawns.
    /// </summary>
    public static class MonsterPool
    {
        /// <summary>
        /// Filter sets only keep and Replace sets only replacement; Apply checks replacement first.
        /// </summary>
        private class Change
        {
            /// <summary>
            /// Each user has at most one change in the list, because Add first removes any earlier
            /// change by the same user.
            /// </summary>
            public AbstractEvent user;
            public System.Func<WeightedSelection<DirectorCard>.ChoiceInfo, bool> keep;
            public WeightedSelection<DirectorCard> replacement;
        }

        private static ClassicStageInfo stageInfo;
        /// <summary>
        /// The stage's selection from before any change, which is the starting point of every
        /// Apply.
        /// </summary>
        private static WeightedSelection<DirectorCard> originalSelection;
        /// <summary>
        /// The result of the last Apply. IsChanged compares it by reference with the stage's
        /// selection, to tell whether something else has since replaced that selection.
        /// </summary>
        private static WeightedSelection<DirectorCard> changedSelection;
        private static readonly List<Change> changes = new List<Change>();

        public static void Hook()
        {
            On.RoR2.CombatDirector.SetNextSpawnAsBoss += CombatDirector_SetNextSpawnAsBoss;
        }

        private static void CombatDirector_SetNextSpawnAsBoss(On.RoR2.CombatDirector.orig_SetNextSpawnAsBoss orig, CombatDirector self)
        {
            ClassicStageInfo current = ClassicStageInfo.instance;
            if (!IsChanged(current))
            {
                orig(self);
                return;
            }
            // The finally block reinstates the changed pool even if orig throws.
            current.monsterSelection = originalSelection;
            try
            {
                orig(self);
            }
            finally
            {
                current.monsterSelection = changedSelection;
            }
        }

        /// <summary>
        /// Returns the current monster pool, or empty if there isn't one.
        /// </summary>
        public static List<WeightedSelection<DirectorCard>.ChoiceInfo> GetChoices()
        {
            return GetChoices(ClassicStageInfo.instance != null ? ClassicStageInfo.instance.monsterSelection : null);
        }

        private static List<WeightedSelection<DirectorCard>.ChoiceInfo> GetChoices(WeightedSelection<DirectorCard> selection)
        {
            List<WeightedSelection<DirectorCard>.ChoiceInfo> choices = new List<WeightedSelection<DirectorCard>.ChoiceInfo>();
            if (selection != null)
            {
                for (int i = 0; i < selection.Count; i++)
                {
                    choices.Add(selection.GetChoice(i));
                }
            }
            return choices;
        }

        public static void Filter(AbstractEvent user, System.Func<WeightedSelection<DirectorCard>.ChoiceInfo, bool> keep)
        {
            Add(new Change()
            {
                user = user,
                keep = keep,
            });
        }

        public static void Replace(AbstractEvent user, WeightedSelection<DirectorCard> selection)
        {
            // A null or empty replacement is ignored, so a replacement never leaves the pool with
            // no monsters.
            if (selection != null && selection.Count > 0)
            {
                Add(new Change()
                {
                    user = user,
                    replacement = selection
                });
            }
        }

        public static void Restore(AbstractEvent user)
        {
            // If the user had no change, nothing is recomputed.
            if (changes.RemoveAll(change => change.user == user) == 0)
            {
                return;
            }

            ClassicStageInfo current = ClassicStageInfo.instance;
            // The stage is rewritten only while it still holds the changed selection; otherwise
            // its selection is left alone.
            if (IsChanged(current))
            {
                if (changes.Count > 0)
                {
                    Apply(current);
                }
                else
                {
                    current.monsterSelection = originalSelection;
                }
            }

            if (changes.Count == 0)
            {
                // Once no changes are left, the saved state is dropped, so the next Add records a
                // fresh original.
                stageInfo = null;
                originalSelection = null;
                changedSelection = null;
            }
        }

        private static bool IsChanged(ClassicStageInfo stage)
        {
            return stage != null && stage == stageInfo && stage.monsterSelection == changedSelection;
        }

        private static void Add(Change change)
        {
            ClassicStageInfo current = ClassicStageInfo.instance;
            if (current == null || current.monsterSelection == null)
            {
                return;
            }

            if (!IsChanged(current))
            {
                stageInfo = current;
                originalSelection = current.monsterSelection;
                // Either a new stage or a selection replaced from elsewhere: changes made for the
                // old state are discarded.
                changes.Clear();
            }

            changes.RemoveAll(other => other.user == change.user);
            changes.Add(change);
            Apply(current);
        }

        private static void Apply(ClassicStageInfo stage)
        {
            // Changes apply in the order they were added. A replacement discards every earlier
            // result, and later filters then run on it. Example: filter A, replace with B, filter
            // C gives C applied to B.
            WeightedSelection<DirectorCard> selection = originalSelection;
            foreach (Change change in changes)
            {
                if (change.replacement != null)
                {
                    selection = change.replacement;
                    continue;
                }

                // 8 is only the initial capacity; AddChoice can grow it.
                WeightedSelection<DirectorCard> filtered = new WeightedSelection<DirectorCard>(8);
                foreach (var choice in GetChoices(selection))
                {
                    if (change.keep(choice))
                    {
                        filtered.AddChoice(choice);
                    }
                }
                //don't change anything if it would create nothing, as that would be a lot of error handling no one will see
                if (filtered.Count > 0)
                {
                    selection = filtered;
                }
            }

            changedSelection = selection;
            // If every filter would have emptied the pool, selection is still originalSelection,
            // and it is written back as the changed one.
            stage.monsterSelection = selection;
        }
    }
}
