// Stand-in for the game's target searches: BullseyeSearch lists the hurt boxes of living bodies on
// the teams of its mask, nearest first; SphereSearch's data keeps candidates found in a sphere, and
// SiphonNearbyController lists the hurt boxes it drains. TeamMask is a set of teams.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }

    public struct TeamMask
    {
        public int a;

        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && (a & (1 << (int)teamIndex)) != 0;

        public void AddTeam(TeamIndex teamIndex) => a |= 1 << (int)teamIndex;

        // Every team but the given one and the neutral one, which is nobody's enemy.
        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            var mask = new TeamMask();
            for (TeamIndex team = TeamIndex.Player; team < TeamIndex.Count; team++)
            {
                if (team != teamIndex)
                {
                    mask.AddTeam(team);
                }
            }
            return mask;
        }
    }

    public class BullseyeSearch
    {
        public TeamMask teamMaskFilter;
        public Vector3 searchOrigin;
        public float maxDistanceFilter = float.PositiveInfinity;

        private List<HurtBox> candidates = new List<HurtBox>();

        public void RefreshCandidates() => On.RoR2.BullseyeSearch.refreshCandidates.Chain<On.RoR2.BullseyeSearch.orig_RefreshCandidates>(FindCandidates, (hook, next) => self => hook(next, self))(this);

        private static void FindCandidates(BullseyeSearch self)
        {
            self.candidates = CharacterBody.readOnlyInstancesList
                .Where(body => body && body.healthComponent.alive && body.mainHurtBox && self.teamMaskFilter.HasTeam(body.teamComponent.teamIndex))
                .Where(body => Vector3.Distance(body.corePosition, self.searchOrigin) <= self.maxDistanceFilter)
                .OrderBy(body => (body.corePosition - self.searchOrigin).sqrMagnitude)
                .Select(body => body.mainHurtBox)
                .ToList();
        }

        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(hurtBox => hurtBox.healthComponent.gameObject == gameObject);

        public IEnumerable<HurtBox> GetResults() => candidates.ToList();
    }

    public class SphereSearch
    {
        public struct Candidate
        {
            public HurtBox hurtBox;
        }

        public struct SearchData
        {
            private List<Candidate> candidates;

            public int candidatesCount => candidates == null ? 0 : candidates.Count;

            public Candidate GetCandidate(int i) => candidates[i];

            public void RemoveCandidate(int i) => candidates.RemoveAt(i);

            public void AddCandidate(HurtBox hurtBox) => (candidates ??= new List<Candidate>()).Add(new Candidate { hurtBox = hurtBox });

            // Keeps the candidates whose body is on a team of the mask.
            public void FilterByHurtBoxTeam(TeamMask teamMask) => On.RoR2.SphereSearch.SearchData.filterByHurtBoxTeam.Chain<On.RoR2.SphereSearch.SearchData.orig_FilterByHurtBoxTeam>(KeepTeams, (hook, next) => (ref SearchData self, TeamMask mask) => hook(next, ref self, mask))(ref this, teamMask);

            private static void KeepTeams(ref SearchData self, TeamMask teamMask) => self.candidates?.RemoveAll(candidate => !candidate.hurtBox || !teamMask.HasTeam(candidate.hurtBox.healthComponent.body.teamComponent.teamIndex));
        }
    }

    public class SiphonNearbyController : MonoBehaviour
    {
        public float radius = 20f;
        public TeamIndex teamIndex = TeamIndex.Player;

        // The hurt boxes of the living enemies of its team within its radius.
        public void SearchForTargets(List<HurtBox> dest) => On.RoR2.SiphonNearbyController.searchForTargets.Chain<On.RoR2.SiphonNearbyController.orig_SearchForTargets>(FindTargets, (hook, next) => (self, d) => hook(next, self, d))(this, dest);

        private static void FindTargets(SiphonNearbyController self, List<HurtBox> dest)
        {
            var search = new BullseyeSearch { teamMaskFilter = TeamMask.GetEnemyTeams(self.teamIndex), searchOrigin = self.transform.position, maxDistanceFilter = self.radius };
            search.RefreshCandidates();
            dest.AddRange(search.GetResults());
        }
    }
}
