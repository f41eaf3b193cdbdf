// Stand-in for the game's target search (RoR2.BullseyeSearch) and interactor (RoR2.Interactor): a search looks at the
// live members of the wanted teams, keeps each body's main hurt box within range, angle and sight, and sorts them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public partial class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        public CharacterBody viewer;
        public Vector3 searchOrigin;
        public float maxDistanceFilter = float.PositiveInfinity;
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public QueryTriggerInteraction queryTriggerInteraction;
        public SortMode sortMode = SortMode.Distance;
        List<(HurtBox box, float distance, float dot)> candidates = new List<(HurtBox, float, float)>();

        public void RefreshCandidates()
        {
            candidates.Clear();
            var seen = new HashSet<HealthComponent>();
            for (var team = TeamIndex.Neutral; team < TeamIndex.Count; team++)
            {
                if (!teamMaskFilter.HasTeam(team)) continue;
                foreach (var member in TeamComponent.GetTeamMembers(team))
                {
                    var body = member ? member.body : null;
                    if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                    var boxes = body.hurtBoxGroup && body.hurtBoxGroup.hurtBoxes.Length > 0 ? body.hurtBoxGroup.hurtBoxes.Where(b => b && b.isBullseye) : null;
                    foreach (var box in boxes ?? new[] { body.mainHurtBox })
                    {
                        var at = box ? box.transform.position : body.corePosition;
                        var to = at - searchOrigin;
                        float d = to.magnitude;
                        if (d > maxDistanceFilter) continue;
                        // The dot only feeds the sort, so no candidate is dropped for its angle.
                        // The game's search also drops hurt boxes outside its angle and
                        // minimum-distance filters.
                        float dot = viewer && viewer.inputBank && d > 0f ? Vector3.Dot(to / d, viewer.inputBank.aimDirection) : 1f;
                        if (filterByLoS && Physics.Linecast(searchOrigin, at, LayerMask.GetMask("World"), queryTriggerInteraction)) continue;
                        if (filterByDistinctEntity && !seen.Add(body.healthComponent)) continue;
                        candidates.Add((box, d, dot));
                    }
                }
            }
            if (sortMode == SortMode.Distance) candidates.Sort((a, b) => a.distance.CompareTo(b.distance));
            else if (sortMode == SortMode.Angle) candidates.Sort((a, b) => b.dot.CompareTo(a.dot));
            else if (sortMode == SortMode.DistanceAndAngle) candidates.Sort((a, b) => (a.distance * (2f - a.dot)).CompareTo(b.distance * (2f - b.dot)));
        }

        public void FilterOutGameObject(GameObject gameObject)
            => candidates.RemoveAll(c => !c.box || !c.box.healthComponent || c.box.healthComponent.gameObject == gameObject);

        public IEnumerable<HurtBox> GetResults() => candidates.Where(c => c.box).Select(c => c.box);
    }

    public partial class Interactor : MonoBehaviour { }
}
