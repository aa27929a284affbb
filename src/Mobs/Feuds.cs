using System.Collections.Generic;
using UnityEngine;

namespace MineCompany.Mobs
{
    // Two mobs that pick each other out both record their foe here. A feud ends as soon as
    // either side is dead or gone.
    internal static class Feuds
    {
        /// <summary>
        /// Each mob maps to its foe. Start always writes both directions, so a live entry is
        /// normally matched by one pointing back.
        /// </summary>
        private static readonly Dictionary<EnemyAI, EnemyAI> foe = new Dictionary<EnemyAI, EnemyAI>();
        private static readonly Dictionary<EnemyAI, float> lastHit = new Dictionary<EnemyAI, float>();

        internal static void Start(EnemyAI a, EnemyAI b)
        {
            if (a == null || b == null || a == b)
                return;
            // Logs only a new pairing. Renewing a standing feud stays quiet.
            if (TargetOf(a) != b)
                Plugin.Log.LogInfo($"Feud: {a.enemyType.enemyName} {a.NetworkObjectId} <-> {b.enemyType.enemyName} {b.NetworkObjectId}");
            // An old foe of either side lets go of it, so no feud is left one-sided.
            foreach (EnemyAI e in new[] { a, b })
                if (foe.TryGetValue(e, out EnemyAI old) && old != null && foe.TryGetValue(old, out EnemyAI back) && back == e)
                    foe.Remove(old);
            // Old partners' back-links are already dropped, so both sides now point only at each
            // other.
            foe[a] = b;
            foe[b] = a;
        }

        internal static EnemyAI TargetOf(EnemyAI e)
        {
            if (e == null || !foe.TryGetValue(e, out EnemyAI f))
                return null;
            if (f != null && !f.isEnemyDead && !e.isEnemyDead)
                return f;
            // A dead or destroyed foe (Unity null) or a dead mob removes the entry, so later calls
            // stop at the lookup.
            foe.Remove(e);
            return null;
        }

        // One swing at this mob's foe if it is in reach (reach and cooldown are per mob, in
        // seconds). True while the feud stands, so the caller blocks its own retarget.
        internal static bool Fight(EnemyAI e, float reach, float cooldown, int force = 1)
        {
            EnemyAI f = TargetOf(e);
            if (f == null)
                return false;
            if (e.currentSearch.inProgress)
                e.StopSearch(e.currentSearch, true);
            e.movingTowardsTargetPlayer = false;
            e.SetDestinationToPosition(f.transform.position, checkForPath: false);
            if (Vector3.Distance(e.transform.position, f.transform.position) < reach)
            {
                // The first swing lands at once. After that, for example, a hit at 10.0 with
                // cooldown 1 allows the next only after 11.0.
                if (!lastHit.TryGetValue(e, out float t) || Time.time - t > cooldown)
                {
                    lastHit[e] = Time.time;
                    f.HitEnemyOnLocalClient(force, (f.transform.position - e.transform.position).normalized, null, true);
                }
            }
            return true;
        }

        internal static void Clear()
        {
            foe.Clear();
            lastHit.Clear();
        }
    }
}
