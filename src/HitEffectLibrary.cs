using UnityEngine;

namespace Jalrotec
{
    // Four hit slots selected by strength and fighter, plus a guard slot.
    [CreateAssetMenu(menuName="C.L.A.W/Hit Effects")]
    public class HitEffectLibrary : ScriptableObject
    {
        /// <summary>
        /// Indexed by kind 0 to 3 from ImportedHitEffects.Spawn; Ready requires exactly four
        /// entries.
        /// </summary>
        public GameObject[] hits = new GameObject[4];
        public GameObject guard;
    }
}
