/*
 * Finds the EnemyParent above the given component, or its transform root if there is none, and
 * scans every MonoBehaviour under it, including inactive ones, for a type named DanceDriver. The
 * first such driver that is active, not ended and enabled makes the answer true.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SlenderMan
{
    /// <summary>
    /// Tells whether Slender is caught up in a dance, by looking for an active,
    /// unfinished DanceDriver on him and reading its fields by reflection.
    /// </summary>
    internal static class Dance
    {
        /// <summary>
        /// A field the type lacks is cached as null, so each type is looked up by reflection only
        /// once.
        /// </summary>
        private static readonly Dictionary<System.Type, (FieldInfo active, FieldInfo ended)> fields =
            new Dictionary<System.Type, (FieldInfo, FieldInfo)>();

        /// <summary>
        /// Shared buffer that GetComponentsInChildren clears and refills on each call.
        /// </summary>
        private static readonly List<MonoBehaviour> scratch = new List<MonoBehaviour>();

        internal static bool IsDancing(Component anyPartOfHim)
        {
            if (!anyPartOfHim) return false;
            EnemyParent enemy = anyPartOfHim.GetComponentInParent<EnemyParent>(true);
            (enemy ? enemy.transform : anyPartOfHim.transform.root).GetComponentsInChildren(true, scratch);
            foreach (MonoBehaviour behaviour in scratch)
            {
                if (!behaviour || behaviour.GetType().Name != "DanceDriver") continue;
                System.Type type = behaviour.GetType();
                if (!fields.TryGetValue(type, out (FieldInfo active, FieldInfo ended) cached))
                {
                    cached = (type.GetField("active", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
                        type.GetField("ended", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
                    fields[type] = cached;
                }
                // A missing active field counts as active and a missing ended field as not ended,
                // so a driver with neither field counts whenever it is enabled.
                bool active = cached.active == null || (bool)cached.active.GetValue(behaviour);
                bool ended = cached.ended != null && (bool)cached.ended.GetValue(behaviour);
                if (active && !ended && behaviour.isActiveAndEnabled) return true;
            }
            return false;
        }
    }
}
